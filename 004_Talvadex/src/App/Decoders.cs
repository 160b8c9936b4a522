/*
 * Builds two curried JSON decoders once, in the static constructor, and exposes them as read-only
 * fields. Each decoder takes a path string and a JToken, and returns either the decoded value or a
 * pair of path and error reason. The control value decoder is given a "Type" string field reader
 * and a factory, and the connection decoder is given a builder.
 */
using System;
using Microsoft.FSharp.Core;
using Newtonsoft.Json.Linq;
using Thoth.Json.Net;
using Talvadex.Core;

namespace App
{
    internal static class Decoders
    {
        internal static readonly FSharpFunc<string, FSharpFunc<JToken, FSharpResult<ControlValue, Tuple<string, ErrorReason>>>> ControlValueDecoder;
        internal static readonly FSharpFunc<string, FSharpFunc<JToken, FSharpResult<TalvadexConnection, Tuple<string, ErrorReason>>>> ConnectionDecoder;

        static Decoders()
        {
            // Reads the "Type" property of a JSON object as a string; the control value decoder
            // receives it together with the factory.
            FSharpFunc<string, FSharpFunc<JToken, FSharpResult<string, Tuple<string, ErrorReason>>>> typeField =
                new Talvadex.Core.GraphSerialization.StringFieldDecoder("Type", Talvadex.Core.GraphSerialization.StringDecoder.Instance);

            ControlValueDecoder = new Talvadex.Core.GraphSerialization.ControlValueTypeDecoder(
                Talvadex.Core.GraphSerialization.ControlValueDecoderFactory.Instance,
                typeField);

            ConnectionDecoder = new Talvadex.Core.GraphSerialization.ConnectionObjectDecoder(
                Talvadex.Core.GraphSerialization.ConnectionBuilder.Instance);
        }
    }
}
