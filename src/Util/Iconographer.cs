using System;
using System.Drawing;

namespace Daybreak.Util
{
    public class Iconographer
    {
        public Iconographer(string launchFile) => throw new NotImplementedException();

        public Bitmap OriginalIcon => throw new NotImplementedException();
        public Bitmap CoverSquareImage => throw new NotImplementedException();
        public Bitmap IconImage => throw new NotImplementedException();
        public Bitmap CoverLandscapeImage => throw new NotImplementedException();
        public Bitmap SmallLandscapeImage => throw new NotImplementedException();
        public Bitmap LogoTransparentImage => throw new NotImplementedException();
        public string DominantColorHex => throw new NotImplementedException();
    }
}
