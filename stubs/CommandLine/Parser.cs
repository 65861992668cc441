// Stand-in for the CommandLineParser 1.9 API that AgentShell calls; NuGet serves only 2.x, whose
// API differs. Own code written from the callers: the called members only.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }
        public string LongName { get; }
        public object DefaultValue { get; set; }
        public string HelpText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class VerbOptionAttribute : Attribute
    {
        public VerbOptionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ParserSettings
    {
        public TextWriter HelpWriter { get; set; }
    }

    public class Parser
    {
        public Parser(Action<ParserSettings> configuration)
        {
            configuration(_settings);
        }

        /// <summary>
        /// Flags set a bool to true, other options take the next argument; a verb's name creates its
        /// options object, to which later options bind; other values are passed over. An unknown
        /// option or a missing value writes the error and the help and returns false.
        /// </summary>
        public bool ParseArgumentsStrict(string[] args, object options)
        {
            object target = WithDefaults(options);
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                PropertyInfo verb = Find<VerbOptionAttribute>(options, v => v.Name == arg);
                PropertyInfo option = Find<OptionAttribute>(target, o => arg == "-" + o.ShortName || arg == "--" + o.LongName);
                if (verb != null)
                {
                    verb.SetValue(options, target = WithDefaults(Activator.CreateInstance(verb.PropertyType)));
                }
                else if (option?.PropertyType == typeof(bool))
                {
                    option.SetValue(target, true);
                }
                else if (option != null && i + 1 < args.Length)
                {
                    option.SetValue(target, Convert.ChangeType(args[++i], option.PropertyType));
                }
                else if (arg.StartsWith("-"))
                {
                    _settings.HelpWriter?.WriteLine("Option '{0}' is unknown or has no value.", arg);
                    _settings.HelpWriter?.Write(GetHelpText(target));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One line a verb and option of the given options object, with its help text.
        /// </summary>
        public static string GetHelpText(object options)
        {
            var lines = options.GetType().GetProperties().Select(p =>
            {
                var verb = p.GetCustomAttribute<VerbOptionAttribute>();
                var option = p.GetCustomAttribute<OptionAttribute>();
                return verb != null ? "  " + verb.Name : option == null ? null
                    : string.Format("  -{0}, --{1,-16}{2}", option.ShortName, option.LongName, option.HelpText);
            });
            return string.Join(Environment.NewLine, lines.Where(l => l != null)) + Environment.NewLine;
        }

        private static object WithDefaults(object options)
        {
            foreach (PropertyInfo p in options.GetType().GetProperties())
            {
                object value = p.GetCustomAttribute<OptionAttribute>()?.DefaultValue;
                if (value != null)
                {
                    p.SetValue(options, value);
                }
            }
            return options;
        }

        private static PropertyInfo Find<T>(object options, Func<T, bool> match) where T : Attribute
        {
            return options.GetType().GetProperties().FirstOrDefault(p => p.GetCustomAttribute<T>() is T a && match(a));
        }

        private readonly ParserSettings _settings = new ParserSettings();
    }
}
