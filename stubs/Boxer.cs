// Stand-in for the string store of an obfuscated build, which is not part of this source. It holds no
// strings and decodes nothing: every lookup throws, so the jobs of src/Data.cs and src/bi/Login.cs stop here.
using System;

namespace BoxingHelpers
{
    public static class Boxer
    {
        public static string OmYWONd1pn(int index)
        {
            throw new NotSupportedException(string.Format("Hidden string {0} is not available: the string store is not part of this source (stubs/Boxer.cs).", index));
        }
    }
}
