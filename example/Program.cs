// The start: does the host's part for the plug-in. Loads a model file into the stand-in host, loads the plug-in,
// and runs the commands in order against that one host:
//   tree <relation> [<id>]                                   the relation's top nodes, or the node's children, as a tree
//   drop <relation> <parentId or -> <id>[,<id>...] [<followerId>]   what CanAdd and Add answered
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TorneTec.Hbc.Data;

if (args.Length == 0)
{
    Console.WriteLine("usage: example <model> [tree <relation> [<id>] | drop <relation> <parentId or -> <id>[,<id>...] [<followerId>]]...");
    return 1;
}
var host = new Host(File.ReadAllText(args[0]));
host.LoadPlugIn(Assembly.Load("torneTec.EIF.Datahandler.MIMETO.Configuration"));
var datName = host.Access.DataAspect.GetDataAccessor<string>("Name");
var words = new Queue<string>(args.Skip(1));
string Optional() => words.Count > 0 && words.Peek() != "tree" && words.Peek() != "drop" ? words.Dequeue() : null;
IObjectBase Find(string id) => id == null || id == "-" ? null : host[id];

while (words.Count > 0)
{
    string command = words.Dequeue();
    var relation = host.Access.DataAspect.GetRelationAccessor(words.Dequeue());
    try
    {
        if (command == "tree")
        {
            var topNodes = relation.TopNodes.ToList();
            string id = Optional();
            Print(relation, id == null ? topNodes : relation.Children(host[id]), 0, new List<IObjectBase>());
        }
        else if (command == "drop")
        {
            string parentId = words.Dequeue(), ids = words.Dequeue(), followerId = Optional();
            var dropped = ids.Split(',').Select(Find).ToList();
            IObjectBase parent = Find(parentId), follower = Find(followerId);
            Console.WriteLine($"CanAdd succeeded: {relation.CanAdd(dropped, parent, follower).Succeeded}");
            Console.WriteLine($"Add succeeded: {relation.Add(dropped, parent, follower).Succeeded}");
        }
        else
        {
            Console.WriteLine($"unknown command '{command}'");
            return 1;
        }
    }
    catch (KeyNotFoundException e)
    {
        Console.WriteLine(e.Message);
    }
}
return 0;

// A node already on the printed path is not expanded again.
void Print(IRelationAccessor relation, IEnumerable<IObjectBase> nodes, int depth, List<IObjectBase> path)
{
    foreach (DataObject node in nodes)
    {
        Console.WriteLine($"{new string(' ', 2 * depth)}{node.Id} {node.EntityType} {datName.GetValue(node)}");
        if (!path.Contains(node))
        {
            path.Add(node);
            Print(relation, relation.Children(node), depth + 1, path);
            path.Remove(node);
        }
    }
}
