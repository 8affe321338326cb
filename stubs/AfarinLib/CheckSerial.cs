// Stand-in for the maker's licence web check (AfarinLib.CheckSerial). The licence server cannot be
// had here, so this stand-in always refuses: it reads no date and throws.
using System;

namespace AfarinLib
{
    public static class CheckSerial
    {
        public static string readGuaranteeDateFromWebpro(string productKey)
        {
            throw new InvalidOperationException("The licence server refused the request for " + productKey + ".");
        }
    }
}
