using System;

namespace Daybreak.Core
{
    public static class Dacl
    {
        public static void AddQueryLimitedInformationPerm() => throw new NotImplementedException();
    }
}
