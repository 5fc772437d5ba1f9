/*
 * Integer codes for Visual C++ redistributable packages, numbered 0 to 15 with no gaps; each year
 * pairs an even x86 value with the next odd x64 value.
 */
namespace ElteVel.VCPlusPlusRedistributableChecker
{
    public enum RedistributablePackageVersion : int
    {
        VC2005x86 = 0,
        VC2005x64 = 1,
        VC2008x86 = 2,
        VC2008x64 = 3,
        VC2010x86 = 4,
        VC2010x64 = 5,
        VC2012x86 = 6,
        VC2012x64 = 7,
        VC2013x86 = 8,
        VC2013x64 = 9,
        VC2015x86 = 10,
        VC2015x64 = 11,
        VC2017x86 = 12,
        VC2017x64 = 13,
        /// <summary>
        /// The combined 2015 to 2019 pair follows the separate 2015 and 2017 pairs.
        /// </summary>
        VC2015to2019x86 = 14,
        VC2015to2019x64 = 15
    }
}
