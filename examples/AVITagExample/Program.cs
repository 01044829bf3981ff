using System;
using AVILibrary;

namespace AVITagExample
{
    // Usage: dotnet run --project examples/AVITagExample -- FILE.avi [TITLE]
    // Prints the library version and the file's tags; given a TITLE (an empty one removes it),
    // writes it as the name tag and prints the tags again.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: AVITagExample FILE.avi [TITLE]");
                return 2;
            }
            Console.WriteLine("AVILib version " + AVILib.GetVersion());
            try
            {
                PrintTags(AVILib.ReadAVITags(args[0]));
                if (args.Length > 1)
                {
                    AVILib.AVITags tags = new AVILib.AVITags { name = args[1], nameToggle = true };
                    AVILib.WriteAVI(args[0], tags);
                    Console.WriteLine("After writing the title:");
                    PrintTags(AVILib.ReadAVITags(args[0]));
                }
                return 0;
            }
            catch (AVILibException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void PrintTags(AVILib.AVITags tags)
        {
            foreach (System.Reflection.FieldInfo field in typeof(AVILib.AVITags).GetFields())
            {
                object value = field.GetValue(tags);
                if (value is string)
                    Console.WriteLine("  " + field.Name + ": " + value);
            }
        }
    }
}
