using System;

namespace Example
{
    /// <summary>
    /// The start: plays the host program's part for one station with one virtual controller.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("Not yet wired.");
            return 0;
        }
    }
}
