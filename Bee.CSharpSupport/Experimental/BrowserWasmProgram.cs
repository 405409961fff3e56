/*
 * Sets a C# program up to target browser WebAssembly: it fixes the runtime identifier and adds
 * extra MSBuild nodes to the generated project file. AdditionalProjectFileNodes supplies three
 * things. The first is a fixed wasm build property group. The second is a property group built
 * from values gathered by WithCustomProperty and AddCustomProperty. The third is an item group
 * built from AddCustomItem. PostProjectFileNodes supplies an SDK pack override and a target that
 * registers PreJsFiles and JsLibs as extra JS files. These lists and maps are read only when the
 * node lists are built, so the fluent calls must happen before that.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Bee.CSharpProjectGeneration;
using Bee.DotNet;
using NiceIO;

namespace Bee.CSharpSupport.Experimental
{
    public class BrowserWasmProgram: CSharpProgram2
    {
        /// <summary>
        /// Each path becomes a pre-js extra JS item and is also added to ExtraFiles when the post
        /// nodes are built.
        /// </summary>
        public List<NPath> PreJsFiles { get; } = new();
        public List<NPath> JsLibs { get; } = new();
        
        /// <summary>
        /// Keyed by MSBuild property name. WithCustomProperty replaces the stored value, while
        /// AddCustomProperty appends to it.
        /// </summary>
        Dictionary<string, string> m_CustomProperties { get; } = new();
        /// <summary>
        /// Kept in insertion order. Duplicates are allowed, and each entry becomes its own element.
        /// </summary>
        List<CustomItem> m_CustomItems { get; } = new();
        
        public BrowserWasmProgram() :  base()
        {
            // Set after the base constructor runs, so it overrides whatever the base chose; a
            // later assignment by the caller would override it again.
            RuntimeIdentifier = "browser-wasm";
        }
        
        internal override List<XElement> AdditionalProjectFileNodes()
        {
            var additionalProjectFileNodes = new List<XElement>();

            additionalProjectFileNodes.Add(AddWasmBuildPropertyGroup());
            additionalProjectFileNodes.Add(AddCustomProperties());
            // Each custom item becomes an element named by its Name, with its Include value as the
            // Include attribute.
            additionalProjectFileNodes.Add(MakeElement("ItemGroup", m_CustomItems.Select(item => MakeElement(item.Name, new XAttribute("Include", item.Include)))));
            
            return additionalProjectFileNodes;
        }

        internal override List<XElement> PostProjectFileNodes()
        {
            var postProjectFileNodes = new List<XElement>();
            
            postProjectFileNodes.Add(AddSdkPackItemGroup());
            AddWasmExtraJsFiles(PreJsFiles, JsLibs)
                .ForEach(element => postProjectFileNodes.Add(element));
            
            return postProjectFileNodes;
        }

        static XElement AddWasmBuildPropertyGroup()
        {
            var wasmBuildPropertyGroup = MakeElement("PropertyGroup");
            
            // Trimming applies only to Release builds and native stripping is turned off only for
            // Debug builds. Globalization is invariant, but timezone data is kept.
            wasmBuildPropertyGroup.Add(
                MakeElement("PublishTrimmed", "true", new XAttribute("Condition", "'$(Configuration)' == 'Release'")),
                MakeElement("InvariantGlobalization", "true"), 
                MakeElement("InvariantTimezone", "false"),
                MakeElement("WasmNativeStrip", "false", new XAttribute("Condition","'$(Configuration)' == 'Debug'"))
            );

            return wasmBuildPropertyGroup;
        }
        
        XElement AddCustomProperties()
        {
            // With no custom properties this returns null instead of an empty PropertyGroup.
            if (m_CustomProperties.Count == 0)
                return null;
            
            return MakeElement("PropertyGroup", m_CustomProperties.Select(p => MakeElement(p.Key, p.Value)));
        }

        public BrowserWasmProgram WithCustomProperty(string key, string value)
        {
            m_CustomProperties[key] = value;
            return this;
        }

        public BrowserWasmProgram AddCustomProperty(string key, string value)
        {
            // Appends with a space separator. For an absent key, adding "a" stores " a", and then
            // adding "b" stores " a b".
            m_CustomProperties[key] = m_CustomProperties.GetValueOrDefault(key, "") + " " + value;
            return this;
        }  
        
        public BrowserWasmProgram AddCustomItem(string name, string include)
        {
            m_CustomItems.Add(new CustomItem { Name = name, Include = include });
            return this;
        }

        static XElement AddSdkPackItemGroup()
        {
            var itemGroup = MakeElement("ItemGroup");
            
            // The Remove then Include pair replaces any known definition of this pack with one
            // pinned to net8.0 and the given pack version.
            itemGroup.Add(
                MakeElement("KnownWebAssemblySdkPack", new XAttribute("Remove", "Microsoft.NET.Sdk.WebAssembly.Pack")),
                MakeElement("KnownWebAssemblySdkPack", new XAttribute("Include", "Microsoft.NET.Sdk.WebAssembly.Pack"), new XAttribute("TargetFramework", "net8.0"), new XAttribute("WebAssemblySdkPackVersion", "8.0.1-unity"))
            );

            return itemGroup;
        }
        
        List<XElement> AddWasmExtraJsFiles(List<NPath> preJsFiles, List<NPath> jsLibs)
        {
            var nodes= new List<XElement>();

            // The target runs after _PrepareForWasmBuildNative, so the JS items are added only
            // once that step has run.
            var afterPrepareForWasmBuildNativeTargetNode = MakeElement("Target",new XAttribute("Name", "After_PrepareForWasmBuildNative"), new XAttribute("AfterTargets", "_PrepareForWasmBuildNative"));
            var afterPrepareForWasmBuildNativeItemGroupNode = MakeElement("ItemGroup");
            preJsFiles.ForEach(preJsFile =>
            {
                // The Include path is made absolute with native slashes, so it resolves no matter
                // which directory the project file is in.
                ExtraFiles.Add(preJsFile);
                afterPrepareForWasmBuildNativeItemGroupNode.Add(MakeElement("_WasmExtraJSFile", 
                    new XAttribute("Include", preJsFile.MakeAbsolute().ToString(SlashMode.Native)), 
                    new XAttribute("Kind", "pre-js")));
            });
            
            jsLibs.ForEach(jsLibrary =>
            {
                // Library files are handled like pre-js files; they differ only in the Kind
                // attribute.
                ExtraFiles.Add(jsLibrary);
                afterPrepareForWasmBuildNativeItemGroupNode.Add(MakeElement("_WasmExtraJSFile", 
                    new XAttribute("Include", jsLibrary.MakeAbsolute().ToString(SlashMode.Native)), 
                    new XAttribute("Kind", "js-library")));
            });
            
            afterPrepareForWasmBuildNativeTargetNode.Add(afterPrepareForWasmBuildNativeItemGroupNode);
            nodes.Add(afterPrepareForWasmBuildNativeTargetNode);
            
            return nodes;
        }
        
        /// <summary>
        /// A name/include pair; the name is used as the MSBuild item type.
        /// </summary>
        struct CustomItem
        {
            public string Name;
            public string Include;
        }
    }
}
