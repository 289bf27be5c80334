// Stands in for the maker's flash programming library: the command-line parser.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaltaTor.FlashProgrammer.CommandLine
{
    public sealed class CommandLineParser
    {
        private readonly List<OptionDefinition> helpOptions = new List<OptionDefinition>();
        private readonly List<OptionDefinition> versionOptions = new List<OptionDefinition>();
        private readonly List<OptionDefinition> globalOptions = new List<OptionDefinition>();
        private readonly List<(OptionDefinition Option, string[] Parameters)> given = new List<(OptionDefinition, string[])>();

        public string Title { get; set; } = "";
        public string Version { get; set; } = "";
        public OptionCategory MainCategory { get; } = new OptionCategory();

        /// <summary>The last name is shown first, the others follow in reverse ("-help, -h, -?").</summary>
        public void AddHelpOptions(params string[] names) => helpOptions.Add(OptionDefinition.FromNames(names, "Show usage"));

        public void AddVersionOptions(params string[] names) => versionOptions.Add(OptionDefinition.FromNames(names, "Show version"));

        public void AddGlobalOptions(params string[] names)
        {
            foreach (var name in names)
            {
                var description = string.Equals(name, "nologo", StringComparison.OrdinalIgnoreCase) ? "Hide the title" : "";
                globalOptions.Add(new OptionDefinition(name, description, null));
            }
        }

        /// <summary>Options in usage order: help, version, global, then the main category.</summary>
        private IEnumerable<OptionDefinition> AllOptions => helpOptions.Concat(versionOptions).Concat(globalOptions).Concat(MainCategory.Options);

        public void Parse(string[] args)
        {
            given.Clear();
            var bareOption = AllOptions.FirstOrDefault(s => s.Aliases.Contains(""));
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg.Length > 1 && arg[0] == '-')
                {
                    var name = arg.Substring(1);
                    var option = AllOptions.FirstOrDefault(s => s.IsNamed(name)) ?? throw new ArgumentException("Invalid option: " + arg);
                    var count = option.Parameters.Count;
                    if (i + count >= args.Length)
                    {
                        throw new ArgumentException("Missing parameter: -" + option.Name);
                    }
                    given.Add((option, args.Skip(i + 1).Take(count).ToArray()));
                    i += count;
                }
                else if (bareOption != null)
                {
                    given.Add((bareOption, new[] { arg }));
                }
                else
                {
                    throw new ArgumentException("Invalid option: " + arg);
                }
            }

            var options = given.Select(s => s.Option).Distinct().ToList();
            for (var i = 0; i < options.Count; i++)
            {
                for (var j = i + 1; j < options.Count; j++)
                {
                    if (options[i].Excludes(options[j]) || options[j].Excludes(options[i]))
                    {
                        throw new ArgumentException($"Options cannot be combined: -{options[i].Name}, -{options[j].Name}");
                    }
                }
            }
        }

        public bool SpecifiedOption(string name) => Occurrences(name).Any();

        public bool SpecifiedHelpOption() => given.Any(s => helpOptions.Contains(s.Option));

        public bool SpecifiedVersionOption() => given.Any(s => versionOptions.Contains(s.Option));

        public void ShowTitle() => Console.WriteLine($"{Title} {Version}");

        public void ShowUsage()
        {
            Console.WriteLine("Usage: rfp-cli [options] [<hex file>...]");
            var lines = AllOptions
                .Where(s => s.Description.Length > 0)
                .Select(s => (Left: s.UsageText(), s.Description))
                .ToList();
            var width = lines.Max(s => s.Left.Length) + 2;
            foreach (var (left, description) in lines)
            {
                Console.WriteLine(left.PadRight(width) + description);
            }
        }

        /// <summary>The first parameter of the last occurrence.</summary>
        public string ReadSingleOptionParameter(string name)
        {
            var last = Occurrences(name).LastOrDefault() ?? throw new ArgumentException("Option required: -" + name);
            return last[0];
        }

        public T ReadSingleOptionParameter<T>(string name, IReadOnlyDictionary<string, T> table) =>
            ReadSingleOptionParameter(name).ToEnum(table);

        public string ReadSingleOptionParameterOrDefault(string name, string defaultValue) =>
            SpecifiedOption(name) ? ReadSingleOptionParameter(name) : defaultValue;

        public T ReadSingleOptionParameterOrDefault<T>(string name, IReadOnlyDictionary<string, T> table, T defaultValue) =>
            SpecifiedOption(name) ? ReadSingleOptionParameter(name, table) : defaultValue;

        /// <summary>The parameters of every occurrence, in command-line order.</summary>
        public IEnumerable<string[]> ReadOptionParameters(string name) => Occurrences(name).ToList();

        private IEnumerable<string[]> Occurrences(string name) =>
            given.Where(s => string.Equals(s.Option.Name, name, StringComparison.OrdinalIgnoreCase)).Select(s => s.Parameters);
    }

    public sealed class OptionCategory
    {
        internal List<OptionDefinition> Options { get; } = new List<OptionDefinition>();

        public OptionDefinition Add(string name, string description, string? shownName = null)
        {
            var option = new OptionDefinition(name, description, shownName);
            Options.Add(option);
            return option;
        }

        public void SetAliasName(string longName, string shortName) =>
            Options.First(s => string.Equals(s.Name, longName, StringComparison.OrdinalIgnoreCase)).Alias(shortName);
    }

    public sealed class OptionDefinition
    {
        internal OptionDefinition(string name, string description, string? shownName)
        {
            Name = name;
            Description = description;
            ShownName = shownName;
        }

        internal string Name { get; }
        internal string Description { get; }
        internal string? ShownName { get; }
        internal List<string> Parameters { get; } = new List<string>();
        internal List<string> Aliases { get; } = new List<string>();
        internal List<string> ExclusiveNames { get; } = new List<string>();
        internal bool IsMultiple { get; private set; }

        internal static OptionDefinition FromNames(string[] names, string description)
        {
            var option = new OptionDefinition(names[^1], description, null);
            option.Aliases.AddRange(names.Reverse().Skip(1));
            return option;
        }

        public OptionDefinition Param(string name)
        {
            Parameters.Add(name);
            return this;
        }

        public OptionDefinition Exclusive(string name)
        {
            ExclusiveNames.Add(name);
            return this;
        }

        /// <summary>Only a marker: any option may be given repeatedly, single reads take the last one.</summary>
        public OptionDefinition Multiple()
        {
            IsMultiple = true;
            return this;
        }

        /// <summary>An empty alias makes a bare argument count as this option.</summary>
        public OptionDefinition Alias(string name)
        {
            Aliases.Add(name);
            return this;
        }

        internal bool IsNamed(string name) =>
            new[] { Name }.Concat(Aliases).Any(s => s.Length > 0 && string.Equals(s, name, StringComparison.OrdinalIgnoreCase));

        internal bool Excludes(OptionDefinition other) =>
            ExclusiveNames.Any(s => string.Equals(s, other.Name, StringComparison.OrdinalIgnoreCase));

        internal string UsageText()
        {
            var names = new[] { ShownName ?? Name }.Concat(Aliases.Where(s => s.Length > 0)).Select(s => "-" + s);
            return "  " + string.Join(", ", names) + string.Concat(Parameters.Select(s => " " + s));
        }
    }
}
