/*
 * Declares two internal method-only attributes; because each carries
 * Conditional("CONTRACTS_FULL"), the compiler keeps their uses in metadata only where that symbol
 * is defined.
 */
using System;
using System.Diagnostics;

namespace System.Diagnostics.Contracts
{
    /// <summary>
    /// Denotes a method as being a method validator, that is, does parameter validation.  The Code Analyzer will
    /// use this to understand parameter validation.
    /// </summary>
    [Conditional("CONTRACTS_FULL")]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class ContractArgumentValidatorAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ContractArgumentValidatorAttribute()
        {
        }
    }

    /// <summary>
    /// Applied the same way as the validator attribute above: no arguments, methods only, at most
    /// once per method.
    /// </summary>
    [Conditional("CONTRACTS_FULL")]
    [AttributeUsage(AttributeTargets.Method,AllowMultiple=false),]
    internal sealed class ContractAbbreviatorAttribute : Attribute 
    {
        public ContractAbbreviatorAttribute () {}
    }
}
