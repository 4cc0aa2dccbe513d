// Stand-in for the game's developer console (RoR2.Console, ConCommand, ConCommandArgs, ConCommandAttribute, ConVarFlags):
// parses command lines (';' separated, quoted arguments) and runs the catalog's commands with their sender and body.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Cheat = 4, Engine = 8, Archive = 16 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;

        public int Count => userArgs != null ? userArgs.Count : 0;
        public string this[int i] => userArgs[i];
        public CharacterBody senderBody => sender ? sender.GetCurrentBody() : null;
        public CharacterMaster senderMaster => sender ? sender.master : null;

        public void CheckArgumentCount(int count)
        {
            if (Count < count) throw new ArgumentException("Expected " + count + " argument(s), got " + Count + ".");
        }
        public string GetArgString(int index) { CheckArgumentCount(index + 1); return userArgs[index]; }
        public int GetArgInt(int index)
        {
            if (!int.TryParse(GetArgString(index), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v))
                throw new ArgumentException("Argument " + index + " must be an integer.");
            return v;
        }
        public float GetArgFloat(int index)
        {
            if (!float.TryParse(GetArgString(index), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
                throw new ArgumentException("Argument " + index + " must be a number.");
            return v;
        }
        public bool GetArgBool(int index) { string s = GetArgString(index); return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase); }
    }

    public class Console : MonoBehaviour
    {
        public static Console instance;

        public delegate void ConCommandDelegate(ConCommandArgs args);

        public class ConCommand
        {
            public ConVarFlags flags;
            public ConCommandDelegate action;
            public string helpText;
        }

        public Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>();

        void Awake()
        {
            instance = this;
            GameFlow.RegisterCommands(this);
        }

        void OnDestroy() { if (instance == this) instance = null; }

        public void RegisterCommand(string name, ConCommandDelegate action, string helpText = "", ConVarFlags flags = ConVarFlags.None) =>
            concommandCatalog[name.ToLowerInvariant()] = new ConCommand { action = action, helpText = helpText, flags = flags };

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            if (cmd == null) return;
            foreach (List<string> tokens in Parse(cmd))
            {
                if (tokens.Count == 0) continue;
                string name = tokens[0].ToLowerInvariant();
                tokens.RemoveAt(0);
                RunCmd(sender, name, tokens);
            }
        }

        public void RunCmd(NetworkUser sender, string commandName, List<string> userArgs)
        {
            if (!concommandCatalog.TryGetValue(commandName, out ConCommand command))
            {
                Debug.Log("Command \"" + commandName + "\" not found.");
                return;
            }
            // Before the action runs, this stub does not check the command's flags, unlike the
            // game's console, which refuses Cheat commands while cheats are off and forwards
            // ExecuteOnServer commands from clients to the server.
            try
            {
                command.action(new ConCommandArgs { userArgs = userArgs, sender = sender, commandName = commandName });
            }
            catch (Exception e)
            {
                Debug.LogError("Command \"" + commandName + "\" failed: " + (e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e).Message);
            }
        }

        // Splits a line into commands at ';' outside quotes, and each command into words; quotes group words and are removed.
        public static List<List<string>> Parse(string line)
        {
            var commands = new List<List<string>>();
            var current = new List<string>();
            var word = new StringBuilder();
            bool inQuotes = false, hasWord = false;
            void EndWord() { if (hasWord) current.Add(word.ToString()); word.Clear(); hasWord = false; }
            foreach (char c in line)
            {
                if (c == '"') { inQuotes = !inQuotes; hasWord = true; }
                else if (inQuotes) word.Append(c);
                else if (c == ';' || c == '\n') { EndWord(); if (current.Count > 0) commands.Add(current); current = new List<string>(); }
                else if (char.IsWhiteSpace(c)) EndWord();
                else { word.Append(c); hasWord = true; }
            }
            EndWord();
            if (current.Count > 0) commands.Add(current);
            return commands;
        }
    }
}
