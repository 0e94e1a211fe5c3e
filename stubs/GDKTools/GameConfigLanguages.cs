// Stand-in for Unity.Microsoft.GDK.Tools.GameConfigLanguages, the language enum of the GDK editor tools
// (Unity's Microsoft GDK package). The package stores one per system locale (ISystemLocale.GDKLanguagePair,
// XGameTitle/XShortDescription/XPackageResource.m_Language), compares it with default_, and turns a value
// into a game-config locale by replacing '_' with '-' (XPartnerCenterUtils: en_US -> en-US).
// Written from those uses only: the names are GDK game-config language tags; default_ comes first (0).

namespace Unity.Microsoft.GDK.Tools
{
    public enum GameConfigLanguages
    {
        default_,
        en_US,
        en_GB,
        en_AU,
        en_CA,
        de_DE,
        fr_FR,
        fr_CA,
        es_ES,
        es_MX,
        it_IT,
        ja_JP,
        ko_KR,
        pt_BR,
        pt_PT,
        ru_RU,
        zh_CN,
        zh_TW,
        zh_Hans,
        zh_Hant,
        pl_PL,
        nl_NL,
        tr_TR,
        sv_SE,
        da_DK,
        nb_NO,
        fi_FI,
        cs_CZ,
        hu_HU,
        el_GR,
        ar_SA,
    }
}
