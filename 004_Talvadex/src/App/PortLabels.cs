/*
 * Maps a port name to its fixed text label, using a stateless F# function object that is shared
 * through one static instance.
 */
using System;
using Microsoft.FSharp.Core;
using Talvadex.Core;

namespace App
{
    internal static class PortLabels
    {
        [Serializable]
        internal sealed class PortNameLabel : FSharpFunc<PortName, string>
        {
            internal static readonly PortNameLabel Instance = new PortNameLabel();

            internal PortNameLabel()
            {
            }

            public override string Invoke(PortName portName)
            {
                // The label is chosen from the union tag alone.
                switch (portName.Tag)
                {
                    case PortName.Tags.Input:
                        return "input";
                    case PortName.Tags.Num1Input:
                        return "num1_input";
                    case PortName.Tags.Num2Input:
                        return "num2_input";
                    // Every tag other than the three above gets "sum".
                    default:
                        return "sum";
                }
            }
        }
    }
}
