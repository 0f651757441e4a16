/*
 * Holds the rename table the updater looks up, where each entry maps a type's or member's full
 * name in one assembly to a replacement name. The factory reads an assembly with Mono.Cecil and
 * keeps the types and members whose [Obsolete] message names a replacement after "->".
 * ConfigurationProvider indexes those entries by assembly and full name.
 * ComputeConfigurationProvider merges a default provider with entries read from each source
 * assembly.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    // OldName is a full name, nested types joined by '.'.
    public record UpdaterConfiguration(string Assembly, string OldName, string NewName, bool IsType)
    {
        // The replacement that an [Obsolete] message names after its last "->", or null.
        public static string ReplacementIn(string obsoleteMessage)
        {
            // Example: "Use Player instead -> Player" gives "Player"; "Going away" and a null
            // message give null; a message ending in "->" gives an empty string.
            var arrow = obsoleteMessage?.LastIndexOf("->") ?? -1;
            return arrow < 0 ? null : obsoleteMessage.Substring(arrow + 2).Trim();
        }

        public override string ToString() => $"{OldName} -> {NewName} ({Assembly})";
    }

    public class ConfigurationProvider
    {
        /// <summary>
        /// Keys join the assembly name and the full name with '|', so the same full name in two
        /// assemblies stays distinct.
        /// </summary>
        private readonly Dictionary<string, UpdaterConfiguration> types = new Dictionary<string, UpdaterConfiguration>();
        private readonly Dictionary<string, UpdaterConfiguration> members = new Dictionary<string, UpdaterConfiguration>();

        public ConfigurationProvider(IEnumerable<UpdaterConfiguration> configurations)
        {
            foreach (var configuration in configurations)
                (configuration.IsType ? types : members)[Key(configuration.Assembly, configuration.OldName)] = configuration;
        }

        public IEnumerable<UpdaterConfiguration> All => types.Values.Concat(members.Values);

        public UpdaterConfiguration ForType(string assembly, string typeFullName) => types.GetValueOrDefault(Key(assembly, typeFullName));

        public UpdaterConfiguration ForMember(string assembly, string memberFullName) => members.GetValueOrDefault(Key(assembly, memberFullName));

        static string Key(string assembly, string fullName) => assembly + "|" + fullName;
    }

    public static class DefaultConfiguration
    {
        public static ConfigurationProvider Provider { get; } = new ConfigurationProvider(Enumerable.Empty<UpdaterConfiguration>());
    }

    public class ObsoleteAttributeBasedConfigurationFactory
    {
        public ObsoleteAttributeBasedConfigurationFactory(string assemblyPath, bool includeNonPublic)
        {
            // The module is disposed once the table is built; the entries hold only strings, so
            // nothing refers to it afterwards.
            using (var module = ModuleDefinition.ReadModule(assemblyPath))
            {
                var assembly = module.Assembly.Name.Name;
                var configurations = new List<UpdaterConfiguration>();
                foreach (var type in module.GetTypes().Where(t => includeNonPublic || IsPublic(t)))
                {
                    // Cecil writes nested types as Ns.Outer/Inner; turning '/' into '.' matches
                    // the names the updater builds from symbols.
                    var typeName = type.FullName.Replace('/', '.');
                    Add(configurations, assembly, type, typeName, true);
                    // A member's key is its type name plus its simple name, so overloads share one
                    // key and the provider keeps the last one with a replacement.
                    var members = type.Methods.Cast<IMemberDefinition>().Concat(type.Properties).Concat(type.Fields).Concat(type.Events);
                    foreach (var member in members.Where(m => includeNonPublic || IsPublic(m)))
                        Add(configurations, assembly, member, typeName + "." + member.Name, false);
                }
                Configuration = new ConfigurationProvider(configurations);
            }
        }

        public ConfigurationProvider Configuration { get; }

        static void Add(List<UpdaterConfiguration> configurations, string assembly, ICustomAttributeProvider provider, string oldName, bool isType)
        {
            var obsolete = provider.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "System.ObsoleteAttribute");
            var newName = UpdaterConfiguration.ReplacementIn(obsolete?.ConstructorArguments.FirstOrDefault().Value as string);
            if (newName != null)
                configurations.Add(new UpdaterConfiguration(assembly, oldName, newName, isType));
        }

        static bool IsPublic(IMemberDefinition member)
        {
            switch (member)
            {
                case TypeDefinition type:
                    // A nested type counts as public only when it is nested public and every type
                    // around it is public too.
                    return type.DeclaringType == null ? type.IsPublic : type.IsNestedPublic && IsPublic(type.DeclaringType);
                case MethodDefinition method:
                    return method.IsPublic;
                case FieldDefinition field:
                    return field.IsPublic;
                case PropertyDefinition property:
                    // A property goes by its getter, or by its setter when it has no getter, and
                    // an event goes by its add accessor.
                    return (property.GetMethod ?? property.SetMethod).IsPublic;
                case EventDefinition @event:
                    return @event.AddMethod.IsPublic;
            }
            return false;
        }
    }

    public static class ConfigurationSources
    {
        public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> configurationSources, ConfigurationProvider defaultProvider, string[] allAssemblies)
        {
            var fromSources = configurationSources.SelectMany(source => new ObsoleteAttributeBasedConfigurationFactory(source, false).Configuration.All);
            // Defaults come first, so an entry read from a source with the same assembly and full
            // name replaces the default one.
            return new ConfigurationProvider(defaultProvider.All.Concat(fromSources));
        }
    }
}
