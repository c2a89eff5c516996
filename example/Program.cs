/*
 * Prints ObtineJWT's result for command-line client id, secret and optional third argument.
 */
using System;
using OAuth.Anaf;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(new Util().ObtineJWT(args[0], args[1], args.Length > 2 ? args[2] : ""));
        }
    }
}
