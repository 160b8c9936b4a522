/*
 * Converts control values to other kinds and to and from plain .NET objects. Each function
 * switches on the union case. A conversion that cannot carry the value falls back to 0.0, the
 * empty string or false rather than failing. fromObj goes the other way and picks the case from
 * the runtime type's short name, so calling fromObj and then toObj returns the payload for the
 * handled types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.FSharp.Collections;

namespace Talvadex.Core
{
    public static class ControlValueModule
    {
        /// <summary>
        /// Returns the case's payload as an object. The default branch assumes that the only case
        /// left is text.
        /// </summary>
        public static object toObj(ControlValue value)
        {
            switch (value)
            {
                case ControlValue.NumberValue number:
                    return number.Item;
                case ControlValue.BooleanValue boolean:
                    return boolean.Item;
                case ControlValue.SelectValue select:
                    return select.Item;
                case ControlValue.MultiSelectValue multiSelect:
                    return multiSelect.Item;
                case ControlValue.ObjectValue obj:
                    return obj.Item;
                default:
                    return ((ControlValue.TextValue)value).Item;
            }
        }

        /// <summary>
        /// Only text, flags and numbers give a real number; selections and objects all give 0.0.
        /// </summary>
        public static double toNumber(ControlValue value)
        {
            switch (value)
            {
                case ControlValue.TextValue text:
                    double parsed;
                    // Uses double.TryParse with the current culture, so "3.5" gives 3.5 under an
                    // invariant-style culture, while "abc" or "" fails and gives 0.0.
                    if (double.TryParse(text.Item, out parsed))
                    {
                        return parsed;
                    }
                    return 0.0;
                case ControlValue.BooleanValue boolean:
                    // True gives 1.0 and false gives 0.0, which matches toBoolean's rule that any
                    // non-zero number is true.
                    return boolean.Item ? 1.0 : 0.0;
                case ControlValue.SelectValue _:
                    return 0.0;
                case ControlValue.MultiSelectValue _:
                    return 0.0;
                case ControlValue.ObjectValue _:
                    return 0.0;
                default:
                    return ((ControlValue.NumberValue)value).Item;
            }
        }

        /// <summary>
        /// A value's text: text and a selection as they are, a number in invariant culture, a flag
        /// as "True" or "False". Like toNumber, a multi-select or an object gives the empty value.
        /// </summary>
        public static string toString(ControlValue value)
        {
            switch (value)
            {
                case ControlValue.TextValue text:
                    return text.Item;
                case ControlValue.NumberValue number:
                    return number.Item.ToString(CultureInfo.InvariantCulture);
                case ControlValue.BooleanValue boolean:
                    return boolean.Item.ToString();
                case ControlValue.SelectValue select:
                    return select.Item;
                default:
                    return "";
            }
        }

        /// <summary>
        /// A value's truth: a number is true when it is not zero, text when bool.TryParse reads
        /// it as true; every other kind is false.
        /// </summary>
        public static bool toBoolean(ControlValue value)
        {
            switch (value)
            {
                case ControlValue.BooleanValue boolean:
                    return boolean.Item;
                case ControlValue.NumberValue number:
                    // NaN is not equal to 0.0, so a NaN number counts as true.
                    return number.Item != 0.0;
                case ControlValue.TextValue text:
                    bool parsed;
                    // bool.TryParse ignores case and surrounding whitespace, so " TRUE " gives
                    // true, while "yes" or "1" gives false.
                    return bool.TryParse(text.Item, out parsed) && parsed;
                default:
                    return false;
            }
        }

        public static ControlValue fromObj(object value)
        {
            // A null object becomes empty text, which toString returns as "" and toNumber as 0.0.
            if (value == null)
            {
                return ControlValue.NewTextValue("");
            }

            // Matching is done on the short type name, not the full name. Single widens to double,
            // and the integer types are converted, so an Int64 of 42 becomes 42.0.
            string typeName = value.GetType().Name;
            switch (typeName)
            {
                case "String":
                    return ControlValue.NewTextValue((string)value);
                case "Double":
                case "Single":
                    return ControlValue.NewNumberValue(Convert.ToDouble(value));
                case "Int32":
                case "Int64":
                    return ControlValue.NewNumberValue(Convert.ToDouble(value));
                case "Boolean":
                    return ControlValue.NewBooleanValue((bool)value);
                case "FSharparray`1":
                    return ControlValue.NewMultiSelectValue((string[])value);
                case "String[]":
                    // Copies the strings into a new F# array through ArrayModule.OfSeq.
                    return ControlValue.NewMultiSelectValue(ArrayModule.OfSeq((IEnumerable<string>)value));
                default:
                    // Any other type, such as Int16 or Decimal, is kept unchanged inside an
                    // ObjectValue.
                    return ControlValue.NewObjectValue(value);
            }
        }
    }
}
