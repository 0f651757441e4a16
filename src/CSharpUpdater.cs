/*
 * Rewrites C# scripts so that uses of obsolete API from referenced assemblies take their
 * configured replacement names. Update parses every source with the given defines and compiles
 * them together against the referenced assemblies. UpdatesIn then turns each simple name whose
 * symbol has a configuration into a text change, and only sources with at least one change come
 * back, rewritten. Loaded metadata stays open until Dispose, and the two properties describe the
 * latest Update call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater
{
    public class CSharpUpdater(ConfigurationProvider configurations, IAPIUpdaterListener logger) : IScriptUpdater, IDisposable
    {
        /// <summary>
        /// Holds the metadata that Load opens so Dispose can release it; entries from every Update
        /// call pile up until then.
        /// </summary>
        private readonly List<AssemblyMetadata> loadedReferences = new List<AssemblyMetadata>();

        public int VisitedSourcesCount { get; private set; }
        public bool SkippedUpdatesInSameProject { get; private set; }

        public IEnumerable<SourceFile> Update(SourceFile[] sources, UpdaterParameters parameters)
        {
            var parseOptions = new CSharpParseOptions(preprocessorSymbols: parameters.Defines);
            // Defines become preprocessor symbols, so code in inactive #if branches is parsed as
            // disabled text and none of its names are visited.
            var trees = sources.Select(source => CSharpSyntaxTree.ParseText(source.Text, parseOptions, source.FileName)).ToArray();
            var references = parameters.References.Select(Load).ToArray();
            // Only the exact value "+" turns unsafe code on; a missing key or any other value
            // leaves it off.
            var allowUnsafe = parameters.Parameters.TryGetValue("unsafe", out var isUnsafe) && isUnsafe == "+";
            var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(parameters.OutputAssemblyPath), trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: allowUnsafe));

            SkippedUpdatesInSameProject = false;
            var updated = new List<SourceFile>();
            for (var i = 0; i < sources.Length; i++)
            {
                // ToList runs the lazy UpdatesIn to the end here, which is also when it logs and
                // sets SkippedUpdatesInSameProject.
                var changes = UpdatesIn(trees[i], compilation.GetSemanticModel(trees[i])).ToList();
                if (changes.Count > 0)
                    updated.Add(new SourceFile(sources[i].FileName, trees[i].GetText().WithChanges(changes).ToString()));
            }
            VisitedSourcesCount = sources.Length;
            return updated;
        }

        public void Dispose()
        {
            foreach (var metadata in loadedReferences)
                metadata.Dispose();
            loadedReferences.Clear();
        }

        MetadataReference Load(AssemblyReference reference)
        {
            var metadata = AssemblyMetadata.CreateFromFile(reference.AssemblyPath);
            loadedReferences.Add(metadata);
            return metadata.GetReference(aliases: reference.Aliases?.ToImmutableArray() ?? default);
        }

        IEnumerable<TextChange> UpdatesIn(SyntaxTree tree, SemanticModel model)
        {
            foreach (var name in tree.GetRoot().DescendantNodes().OfType<SimpleNameSyntax>())
            {
                var info = model.GetSymbolInfo(name);
                // A name that doesn't bind to one symbol falls back to its first candidate.
                // OriginalDefinition turns a constructed generic, or a member of one, back into
                // its declaration, which is the form configurations name.
                var symbol = (info.Symbol ?? info.CandidateSymbols.FirstOrDefault())?.OriginalDefinition;
                // Attribute and object creation names bind to a constructor; the name is the type's.
                if (symbol is IMethodSymbol { MethodKind: MethodKind.Constructor })
                    symbol = symbol.ContainingType;
                // A name that stands for the symbol under another spelling, such as var or an alias, stays.
                if (symbol == null || symbol.ContainingAssembly == null || symbol.Name != name.Identifier.ValueText)
                    continue;

                if (symbol.Locations.Any(location => location.IsInSource))
                {
                    // The obsolete API is still declared in the scripts being updated, so its uses stay.
                    if (symbol.GetAttributes().Any(a => a.AttributeClass?.ToDisplayString() == "System.ObsoleteAttribute" && UpdaterConfiguration.ReplacementIn(a.ConstructorArguments.FirstOrDefault().Value as string) != null))
                        SkippedUpdatesInSameProject = true;
                    continue;
                }

                var assembly = symbol.ContainingAssembly.Name;
                var fullName = FullName(symbol);
                // Types and members use separate tables. Example: in p.Jump(), Jump belongs to
                // Player in namespace Engine of assembly EngineApi, so ForMember looks up
                // EngineApi with Engine.Player.Jump and gets the entry whose NewName is Leap.
                var configuration = symbol is ITypeSymbol ? configurations.ForType(assembly, fullName) : configurations.ForMember(assembly, fullName);
                if (configuration == null)
                    continue;

                var position = name.GetLocation().GetLineSpan().StartLinePosition;
                // Positions are zero-based and printed one-based, so Jump at character 49 of the
                // second line shows as (2,50).
                logger.Log(LogLevel.Verbose, $"{tree.FilePath}({position.Line + 1},{position.Character + 1}): {name.Identifier.Text} -> {configuration.NewName}");
                yield return new TextChange(name.Identifier.Span, configuration.NewName);
            }
        }

        // Metadata names joined by '.', as the configurations name types and members.
        static string FullName(ISymbol symbol)
        {
            // Climbs containers up to the global namespace, which adds no part. MetadataName keeps
            // a generic's arity, as in List`1, and a nested type gives Ns.Outer.Inner, the form
            // the configuration factory builds.
            var container = symbol.ContainingSymbol;
            return container is INamespaceSymbol { IsGlobalNamespace: true } ? symbol.MetadataName : FullName(container) + "." + symbol.MetadataName;
        }
    }
}
