/*
 * Holds build-wide values as compile-time strings: version numbers, descriptive company and
 * product text, and a strong-name public key in two forms. Because these are const, each use is
 * copied into the referencing assembly when it is compiled. A changed value therefore takes effect
 * only after those assemblies are rebuilt.
 */
using System.Diagnostics.CodeAnalysis;

namespace Agilent.Cdf
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Each suppression keeps the analyzer's unused-field rule from flagging its constant.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string VersionString = "4.0.14917.10715";

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string AppGuiVersionString = "1.0.14917.10715";

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string Configuration = "";

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string Company = "Agilent Technologies, Inc.";

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string Product = "Agilent Application Services";

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string DescriptionPrefix = "Agilent Common Component Library";

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string Copyright = "© Agilent Technologies, Inc. 2002-2011";

        /// <summary>
        /// Hexadecimal public key blob, written as one string with no separators.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string PublicKeyString = "002400000480000094000000060200000024000052534131000400000100010055EC267A0181512A09EB5A7AE847BDD5ED95332840E04594BC4F779A8EF8F2C974A3EAC4A782D0C71383CEAD1845C0A2D1251DB9180F83F8CB1C6D27E5C5FD6E0272288CC9A036B9C55DE614A201C6D9EBEE088E38965AFF890295647CA4C15A408BBC1CC55873A4BDA91471EA3FC41D1947ADA623C1241AD51F573F7765AED7";

        /// <summary>
        /// The same key with ", PublicKey=" in front, ready to append to an assembly name. It must
        /// stay identical to PublicKeyString, because both are written out separately rather than
        /// one being built from the other.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Auto-generated code.")]
        public const string QualifiedAssemblySuffix = ", PublicKey=002400000480000094000000060200000024000052534131000400000100010055EC267A0181512A09EB5A7AE847BDD5ED95332840E04594BC4F779A8EF8F2C974A3EAC4A782D0C71383CEAD1845C0A2D1251DB9180F83F8CB1C6D27E5C5FD6E0272288CC9A036B9C55DE614A201C6D9EBEE088E38965AFF890295647CA4C15A408BBC1CC55873A4BDA91471EA3FC41D1947ADA623C1241AD51F573F7765AED7";
    }
}
