/*
 * Stand-in for the game's ConfigNode: reads and writes the game's cfg text, that is
 * "NAME { key = value }" with nested nodes and "//" comments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

public class ConfigNode
{
    public string name = "";

    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode()
    {
    }

    public ConfigNode(string name)
    {
        this.name = name;
    }

    // The file's top level as a nameless root node, or null when the file is absent.
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        StringBuilder text = new StringBuilder();
        foreach (string line in File.ReadAllLines(path))
        {
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            text.Append(comment >= 0 ? line.Substring(0, comment) : line).Append('\n');
        }
        ConfigNode root = new ConfigNode();
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pendingName = "";
        foreach (string part in Regex.Split(text.ToString(), "([{}])"))
        {
            if (part == "{")
            {
                ConfigNode child = open.Peek().AddNode(pendingName);
                open.Push(child);
                pendingName = "";
            }
            else if (part == "}")
            {
                if (open.Count > 1)
                {
                    open.Pop();
                }
                pendingName = "";
            }
            else
            {
                pendingName = ReadLines(open.Peek(), part);
            }
        }
        return root;
    }

    // Adds each "key = value" line to the node; a last bare word names the node that follows.
    private static string ReadLines(ConfigNode node, string part)
    {
        string lastWord = "";
        foreach (string raw in part.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals >= 0)
            {
                node.AddValue(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
                lastWord = "";
            }
            else
            {
                lastWord = line;
            }
        }
        return lastWord;
    }

    public ConfigNode GetNode(string name)
    {
        return nodes.Find(n => n.name == name);
    }

    public string GetValue(string name)
    {
        foreach (KeyValuePair<string, string> value in values)
        {
            if (value.Key == name)
            {
                return value.Value;
            }
        }
        return null;
    }

    public ConfigNode AddNode(string name)
    {
        ConfigNode node = new ConfigNode(name);
        nodes.Add(node);
        return node;
    }

    public void AddValue(string name, string value)
    {
        values.Add(new KeyValuePair<string, string>(name, value));
    }

    // Writes the root's values and nodes, as Load reads them back.
    public bool Save(string path)
    {
        StringBuilder text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(path, text.ToString());
        return true;
    }

    private void Write(StringBuilder text, string indent)
    {
        foreach (KeyValuePair<string, string> value in values)
        {
            text.Append(indent).Append(value.Key).Append(" = ").Append(value.Value).Append('\n');
        }
        foreach (ConfigNode node in nodes)
        {
            text.Append(indent).Append(node.name).Append('\n').Append(indent).Append("{\n");
            node.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}
