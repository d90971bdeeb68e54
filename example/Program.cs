/*
 * Console front end: hooks console writers to XdeltaManager's three static events, then runs
 * create, apply or list from the first argument.
 */
using XdeltaLibrary;

// Example: create <original> <modified> <output> | apply <original> <jsonFile> <output> | list <jsonFile>
XdeltaManager.outputData += message => Console.WriteLine(message.name);
XdeltaManager.outputError += message => Console.Error.WriteLine("Error: " + message);
XdeltaManager.outputProgress += progress => Console.WriteLine("Progreso: " + progress + "%");

switch (args.Length > 0 ? args[0] : "")
{
    case "create" when args.Length == 4:
        XdeltaManager.createXdelta(args[1], args[2], args[3]);
        break;
    case "apply" when args.Length == 4:
        XdeltaManager.applyXdelta(args[1], args[2], args[3], true);
        break;
    case "list" when args.Length == 2:
        foreach (string path in XdeltaManager.getJsonData(args[1]))
            Console.WriteLine(path);
        break;
    // A missing or unknown command, or a wrong argument count, falls through to the usage text and
    // exit code 1.
    default:
        Console.Error.WriteLine("Uso: create <original> <modificada> <salida> | apply <original> <json> <salida> | list <json>");
        return 1;
}
return 0;
