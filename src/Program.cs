/*
 * Process entry that hands this assembly and the command-line arguments to Entry.Start.
 */
namespace ET
{
    public static class Program
    {
        public static void Main(string[] args) => Entry.Start(typeof(Program).Assembly, args);
    }
}
