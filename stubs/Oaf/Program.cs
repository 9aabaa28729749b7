// Stand-in for the OAF helper process: written in its own issue.
namespace Daybreak.Stubs.Oaf
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 1;
        }
    }
}
