using System;
using System.Reflection;

namespace UltraDBC
{
    /// <summary>
    /// Command line entry point
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Name and version of this program (written to the output file header)
        /// </summary>
        public static readonly AssemblyName ExecutableName = typeof(Program).Assembly.GetName();

        public static Int32 Main(String[] args)
        {
            ParameterInfo info = ParseArguments(args);
            if (info == null)
            {
                Console.WriteLine(Properties.Resources.usage);
                return 1;
            }

            return new TableComparer().Compare(info, Print, PrintCounter) ? 0 : 1;
        }

        /// <summary>
        /// Parses the command line
        /// </summary>
        /// <returns>Parameters, or null when an argument is missing, incomplete or unknown</returns>
        private static ParameterInfo ParseArguments(String[] args)
        {
            ParameterInfo info = new ParameterInfo();
            String[] source = null, destination = null, sourceLogin = null, destinationLogin = null;
            Boolean screen = false;
            try
            {
                for (Int32 i = 0; i < args.Length; i++)
                    switch (args[i])
                    {
                        case "-src": source = TakeValues(args, ref i, 4); break;
                        case "-dst": destination = TakeValues(args, ref i, 4); break;
                        case "-srclogin": sourceLogin = TakeValues(args, ref i, 2); break;
                        case "-dstlogin": destinationLogin = TakeValues(args, ref i, 2); break;
                        case "-where": info.whereClause = TakeValues(args, ref i, 1)[0]; break;
                        case "-out": info.outputFile = TakeValues(args, ref i, 1)[0]; break;
                        case "-screen": screen = true; break;
                        case "-progress": info.printProgress = true; break;
                        case "-insert": info.generateInsert = true; break;
                        case "-update": info.generateUpdate = true; break;
                        case "-delete": info.generateDelete = true; break;
                        default: return null;
                    }
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }

            if (source == null || destination == null)
                return null;

            info.sourceData = CreateTableInfo(source, sourceLogin);
            info.destinationData = CreateTableInfo(destination, destinationLogin);
            if (!info.generateInsert && !info.generateUpdate && !info.generateDelete)
                info.generateInsert = info.generateUpdate = info.generateDelete = true;
            info.printToScreen = screen || info.outputFile == null;

            return info;
        }

        /// <summary>
        /// Takes the values that follow the argument at index i (throws past the end of args)
        /// </summary>
        private static String[] TakeValues(String[] args, ref Int32 i, Int32 count)
        {
            String[] values = args[(i + 1)..(i + 1 + count)];
            i += count;
            return values;
        }

        /// <summary>
        /// Creates one side; without a login it uses Windows authentication
        /// </summary>
        private static TableInfo CreateTableInfo(String[] table, String[] login)
        {
            return new TableInfo()
            {
                server = table[0],
                db = table[1],
                schema = table[2],
                table = table[3],
                login = login?[0],
                password = login?[1],
                windowsAuthentication = login == null
            };
        }

        /// <summary>
        /// Prints a message (Console is synchronized, so threads may call it at once)
        /// </summary>
        private static void Print(String message, Boolean noNewLine)
        {
            if (noNewLine)
                Console.Write(message);
            else
                Console.WriteLine(message);
        }

        /// <summary>
        /// Prints one tick per thousand compared rows
        /// </summary>
        private static void PrintCounter()
        {
            Console.Write("*");
        }
    }
}
