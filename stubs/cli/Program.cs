// Stand-in for the CMS's serialization CLI (package Sitecore.CLI, command `sitecore`), written from the command
// lines that Migration.Core's TerminalService writes. It talks to no CMS:
// - login: records the endpoint under its environment name (-n) in .sitecore/user.json of the working folder;
// - ser pull -n NAME: writes one item file per include of each module that sitecore.json names;
// - ser push -n NAME: reads those item files and tells what it pushes to the endpoint's CM.
using System.Text.Json;
using System.Text.Json.Nodes;

// Real pulls and pushes of the serialization CLI move item data to and from the CM; here a pull
// writes files from sitecore.json and the module files alone, and a push only lists them.
var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i].StartsWith('-'))
    {
        options[args[i]] = args[++i];
    }
}

string Option(string name) => options.GetValueOrDefault(name, string.Empty);

var environmentName = Option("-n");
var userFilePath = Path.Combine(".sitecore", "user.json");
var user = File.Exists(userFilePath) ? JsonNode.Parse(File.ReadAllText(userFilePath))!.AsObject() : new JsonObject { ["endpoints"] = new JsonObject() };
var endpoints = user["endpoints"]!.AsObject();

if (args is ["login", ..])
{
    if (Option("--client-id") == string.Empty || Option("--client-secret") == string.Empty)
    {
        Console.WriteLine("Error: a client-credentials login needs a client id and a client secret.");
        return 1;
    }

    var endpoint = new JsonObject();
    foreach (var (option, key) in new[] { ("--cm", "host"), ("--auth", "authority"), ("--audience", "audience"), ("--monitoring-host", "monitoringHost"), ("--client-id", "clientId") })
    {
        if (options.ContainsKey(option))
        {
            endpoint[key] = Option(option);
        }
    }

    endpoints[environmentName] = endpoint;
    Directory.CreateDirectory(".sitecore");
    File.WriteAllText(userFilePath, user.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    Console.WriteLine($"Logged in to {environmentName} ({Option("--cm")}) as client {Option("--client-id")}.");
    return 0;
}

if (args is not ["ser", "pull" or "push", ..])
{
    Console.WriteLine($"Error: unknown command \"{string.Join(' ', args)}\".");
    return 1;
}

if (endpoints[environmentName] is not JsonObject loggedIn)
{
    Console.WriteLine($"Error: environment \"{environmentName}\" is not logged in.");
    return 1;
}

var host = (string)loggedIn["host"]!;
var pull = args[1] == "pull";
var root = JsonNode.Parse(File.ReadAllText("sitecore.json"))!;
var serializationFolderName = (string)root["serialization"]!["defaultModuleRelativeSerializationPath"]!;
var count = 0;
foreach (var modules in root["modules"]!.AsArray().Select(node => (string)node!))
{
    foreach (var moduleFilePath in Directory.GetFiles(Path.GetDirectoryName(modules) ?? ".", Path.GetFileName(modules)))
    {
        var module = JsonNode.Parse(File.ReadAllText(moduleFilePath))!;
        var serializationFolderPath = Path.Combine(Path.GetDirectoryName(moduleFilePath)!, serializationFolderName);
        if (pull)
        {
            Directory.CreateDirectory(serializationFolderPath);
            foreach (var include in module["items"]!["includes"]!.AsArray())
            {
                var name = (string)include!["name"]!;
                var path = (string)include["path"]!;
                // Real pulled items hold the fields read from the CM, one file per item under each
                // include; this writes one three-line file per include, with its name, path and
                // the host.
                File.WriteAllLines(Path.Combine(serializationFolderPath, $"{name}.yml"), [$"Name: {name}", $"Path: {path}", $"Source: {host}"]);
                Console.WriteLine($"Pulled {name} ({path}) from {host}");
                count++;
            }
        }
        else if (Directory.Exists(serializationFolderPath))
        {
            foreach (var itemFilePath in Directory.GetFiles(serializationFolderPath, "*.yml").Order())
            {
                var path = File.ReadLines(itemFilePath).First(line => line.StartsWith("Path: "))["Path: ".Length..];
                Console.WriteLine($"Pushed {Path.GetFileNameWithoutExtension(itemFilePath)} ({path}) to {host}");
                count++;
            }
        }
    }
}

Console.WriteLine($"{(pull ? "Pulled" : "Pushed")} {count} item(s).");
return 0;
