using System;
using System.Collections.Generic;

namespace Daybreak.Win32
{
    public class MachineMetadata
    {
        public string OS => throw new NotImplementedException();
        public List<string> GPUs => throw new NotImplementedException();
        public List<string> AntiVirus => throw new NotImplementedException();
        public string VendorID => throw new NotImplementedException();
    }
}
