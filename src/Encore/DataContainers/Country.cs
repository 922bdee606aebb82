/*
 * Names countries by three-letter codes listed alphabetically, with no explicit values, so each
 * member's number is its position in the list, starting at zero. Utility.EnumTypeTo<Country> maps
 * text to a member by exact, case-sensitive name. For example, "USA" gives Country.USA, while
 * "usa" or an empty string throws ArgumentException.
 */
namespace Encore.DataContainers
{
    /// <summary>
    /// Countries by their ISO 3166-1 alpha-3 codes
    /// </summary>
    public enum Country
    {
        /// <summary>
        /// ABW is 0 and AFG is 1, and so on down the list, so inserting or reordering a member
        /// renumbers every member after it and changes any number already stored.
        /// </summary>
        ABW, AFG, AGO, AIA, ALA, ALB, AND, ARE, ARG, ARM, ASM, ATA, ATF, ATG, AUS, AUT, AZE,
        BDI, BEL, BEN, BES, BFA, BGD, BGR, BHR, BHS, BIH, BLM, BLR, BLZ, BMU, BOL, BRA, BRB, BRN, BTN, BVT, BWA,
        CAF, CAN, CCK, CHE, CHL, CHN, CIV, CMR, COD, COG, COK, COL, COM, CPV, CRI, CUB, CUW, CXR, CYM, CYP, CZE,
        DEU, DJI, DMA, DNK, DOM, DZA,
        ECU, EGY, ERI, ESH, ESP, EST, ETH,
        FIN, FJI, FLK, FRA, FRO, FSM,
        GAB, GBR, GEO, GGY, GHA, GIB, GIN, GLP, GMB, GNB, GNQ, GRC, GRD, GRL, GTM, GUF, GUM, GUY,
        HKG, HMD, HND, HRV, HTI, HUN,
        IDN, IMN, IND, IOT, IRL, IRN, IRQ, ISL, ISR, ITA,
        JAM, JEY, JOR, JPN,
        KAZ, KEN, KGZ, KHM, KIR, KNA, KOR, KWT,
        LAO, LBN, LBR, LBY, LCA, LIE, LKA, LSO, LTU, LUX, LVA,
        MAC, MAF, MAR, MCO, MDA, MDG, MDV, MEX, MHL, MKD, MLI, MLT, MMR, MNE, MNG, MNP, MOZ, MRT, MSR, MTQ, MUS, MWI, MYS, MYT,
        NAM, NCL, NER, NFK, NGA, NIC, NIU, NLD, NOR, NPL, NRU, NZL,
        OMN,
        PAK, PAN, PCN, PER, PHL, PLW, PNG, POL, PRI, PRK, PRT, PRY, PSE, PYF,
        QAT,
        REU, ROU, RUS, RWA,
        SAU, SDN, SEN, SGP, SGS, SHN, SJM, SLB, SLE, SLV, SMR, SOM, SPM, SRB, SSD, STP, SUR, SVK, SVN, SWE, SWZ, SXM, SYC, SYR,
        TCA, TCD, TGO, THA, TJK, TKL, TKM, TLS, TON, TTO, TUN, TUR, TUV, TWN, TZA,
        UGA, UKR, UMI, URY, USA, UZB,
        VAT, VCT, VEN, VGB, VIR, VNM, VUT,
        WLF, WSM,
        YEM,
        ZAF, ZMB, ZWE
    }
}
