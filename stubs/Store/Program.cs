// Stand-in for the package store's packaging and signing: makes zip and chunked packages from a
// folder of files, and signs any file.
using System;

namespace Daybreak.Stubs.Store
{
    public static class Program
    {
        private const string Usage =
            "usage: Store.exe sign <file>\n" +
            "       Store.exe make-zip <folder> <package.zip> <canonicalName> <CoreApp|AppDlc|AssetBundle> <version> <versionCode> <thirdParty> [launchFile]\n" +
            "       Store.exe make-chunked ...";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            var rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            switch (args[0])
            {
                case "sign":
                    return Signer.Run(rest);
                case "make-zip":
                    return ZipPackager.Run(rest);
                case "make-chunked":
                    return ChunkedPackager.Run(rest);
                default:
                    Console.Error.WriteLine(Usage);
                    return 1;
            }
        }
    }
}
