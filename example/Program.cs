using System;
using informant_cmdlet;

/// <summary>
/// Does the performance tool's part: lists a command's objects by a name property and prints
/// a value property of each, one "name<TAB>value" line an object.
/// Arguments: command, name property, value property and an optional snap-in (module name or path).
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        iCmdletClass cache = new CmdletObjectCache();
        // QueryKeepAlive 2100, InstanceTimeSpan 1000, MinimumQueryRate 1000, CmdletQueryTimeout 5000
        cache.init(2100, 1000, 1000, 5000, args.Length > 3 ? args[3] : "");

        string[] names = new string[0];
        int[] indexes = new int[0];
        if (cache.hasInstancesChanged(args[0]))
        {
            cache.getInstanceMapping(args[0], args[1], out names, out indexes);
        }
        for (int i = 0; i < indexes.Length; i++)
        {
            Console.WriteLine(names[i] + "\t" + cache.getValue(args[0], args[2], indexes[i]));
        }
    }
}
