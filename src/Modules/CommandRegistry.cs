/*
 * Register walks every type in the mod's own assembly and finds static methods carrying
 * ConCommandAttribute. It inserts each one into the console's concommandCatalog under its
 * lowercased name, as a ConCommandDelegate with the attribute's flags and help text. The console
 * must already exist when Register is called; otherwise it logs a warning and registers nothing.
 */
using System;
using RoR2;

namespace PepsimanMod.Modules
{
    public static class CommandRegistry
    {
        /// <summary>
        /// Reflect every <see cref="ConCommandAttribute"/> method in the
        /// assembly into <see cref="RoR2.Console"/>'s catalog, skipping
        /// commands whose name is already registered.
        /// </summary>
        public static void Register()
        {
            if (!RoR2.Console.instance)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] console not ready, dev commands not registered");
                return;
            }
            int count = 0;
            Type[] types = typeof(CommandRegistry).Assembly.GetTypes();
            for (int t = 0; t < types.Length; t++)
            {
                // NonPublic is included so private command methods, such as those in DevCommands,
                // are found.
                var methods = types[t].GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                for (int m = 0; m < methods.Length; m++)
                {
                    var attr = (ConCommandAttribute)Attribute.GetCustomAttribute(methods[m], typeof(ConCommandAttribute));
                    if (attr == null) continue;
                    string key = attr.commandName.ToLower();
                    // Names already in the catalog are left alone and not counted, whether they
                    // belong to the game or came from an earlier call.
                    if (RoR2.Console.instance.concommandCatalog.ContainsKey(key)) continue;
                    RoR2.Console.instance.concommandCatalog[key] = new RoR2.Console.ConCommand
                    {
                        flags = attr.flags,
                        action = (RoR2.Console.ConCommandDelegate)Delegate.CreateDelegate(typeof(RoR2.Console.ConCommandDelegate), methods[m]),
                        helpText = attr.helpText
                    };
                    count++;
                }
            }
            PepsimanPlugin.Log.LogInfo("[Pepsiman] registered " + count + " console commands");
        }
    }
}
