/*
 * Declares two internal, sealed marker attributes in the JetBrains.Annotations namespace. NotNull
 * can tag members and parameters, and StringFormatMethod records the name of a method's format
 * parameter. Neither adds behaviour when the app runs.
 */
using System;

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field |
                    AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter |
                    AttributeTargets.Delegate | AttributeTargets.GenericParameter)]
    internal sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Delegate)]
    internal sealed class StringFormatMethodAttribute : Attribute
    {
        public StringFormatMethodAttribute([NotNull] string formatParameterName)
        {
            // The name is stored as given; the NotNull mark on it is not checked at run time.
            FormatParameterName = formatParameterName;
        }
        
        [NotNull]
        public string FormatParameterName { get; }
    }
}
