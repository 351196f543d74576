// Stand-in for the hidden-string holder ks, whose strings are not recovered: each constant equals its own
// name (ks.EJ is "EJ"), save where the code itself relates the value to other text (a prefix, a search pattern
// its own regex filters, lower-cased text), where it meets that relation from accessor names alone (shared/DESIGN.md).
namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// Every member is const, so its value is copied into each caller at compile time. Code built
    /// against an older value keeps that value until rebuilt.
    /// </summary>
    internal static class ks
    {
        internal const string Bx = "Bx";
        internal const string CC = "CC";
        internal const string CF = "CF";
        internal const string Cn = "Cn";
        internal const string EB = "EB";
        internal const string EC = "EC";
        internal const string ED = "ED";
        internal const string EE = "EE";
        internal const string EF = "EF";
        internal const string EG = "EG";
        internal const string EH = "EH";
        internal const string EI = "EI";
        /// <summary>
        /// EJ and Ej differ only in case. SteamFile.Repair treats EJ as the status that needs intel
        /// and Ej as the one that needs detail, comparing case-sensitively.
        /// </summary>
        internal const string EJ = "EJ";
        internal const string Ea = "Ea";
        internal const string Eb = "Eb";
        internal const string Ec = "Ec";
        internal const string Ed = "Ed";
        internal const string Ee = "Ee";
        internal const string Ef = "Ef";
        internal const string Eg = "Eg";
        internal const string Eh = "Eh";
        internal const string Ei = "Ei";
        internal const string Ej = "Ej";
        internal const string Em = "Em";
        internal const string En = "En";
        internal const string Eo = "Eo";
        internal const string Ep = "Ep";
        /// <summary>
        /// SteamApiException puts the status number straight after this text, so any space before
        /// the number must be part of the value.
        /// </summary>
        internal const string Gr = "Gr";
        internal const string OW = "OW";
        internal const string Ov = "Ov";
        internal const string Ow = "Ow";
        internal const string bL = "bL";
        internal const string bS = "bS";
        internal const string bT = "bT";
        internal const string bU = "bU";
        internal const string bk = "bk";
        internal const string bs = "bs";
        internal const string bt = "bt";
        internal const string bu = "bu";
        internal const string yC = "yC";
        /// <summary>
        /// From yE to yH the value is the name with its second letter lower-cased, unlike the
        /// constants around them, so compare with the value, not the name.
        /// </summary>
        internal const string yE = "ye";
        internal const string yF = "yf";
        internal const string yG = "yg";
        internal const string yH = "yh";
        internal const string yI = "yI";
        internal const string yJ = "yJ";
        internal const string yK = "yK";
        internal const string yM = "yM";
        internal const string yN = "yN";
        internal const string yO = "yO";
        internal const string yP = "yP";
        internal const string yQ = "yQ";
        internal const string yR = "yR";
        internal const string yS = "yS";
        internal const string yT = "yT";
        internal const string yV = "yV";
        internal const string yW = "yW";
        internal const string yX = "yX";
        internal const string yY = "yY";
        internal const string yZ = "yZ";
        internal const string za = "za";
        internal const string zb = "zb";
        internal const string zc = "zc";
        internal const string zd = "zd";
        internal const string ze = "ze";
        internal const string zf = "zf";
        internal const string zj = "zj";
        internal const string zk = "zk";
    }
}
