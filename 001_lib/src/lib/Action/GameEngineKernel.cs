/*
 * Sets up the engine from files on disk: Fire reads the text encoding from Environment.ini and
 * loads every DLL in the Plugin folder, keeping its element handlers by type name and passing its
 * command types to ScriptEngine. ParseModule then reads module sources through GetStreamReader and
 * caches each parsed ModuleInfo by path. Fire has to run before any module is read, because the
 * readers and writers use the encoding that Fire sets.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Text;

public abstract class GameEngineKernel : Action { //[編集禁止]
    private Encoding myTextEncoding;
    /// <summary>
    /// Maps each element type name from a plugin to the one handler instance that declared it; a
    /// second plugin that declares the same name makes Fire throw.
    /// </summary>
    private Dictionary<string, IHasElement> myPluginElement = new Dictionary<string, IHasElement>();
    private Dictionary<string, ModuleInfo> myModuleCache = CollectionUtil.CreateCaseInsensitiveDictionary<ModuleInfo>();

    protected GameEngineKernel(UnregisterActionCallback unreg) : base(unreg) {
    }
    
    public Encoding TextEncoding {
        get {
            return myTextEncoding;
        }
    }
    
    /// <summary>
    /// Returns null when no loaded plugin declared the type name.
    /// </summary>
    public IHasElement GetPluginElementInterface(string typeName) {
        IHasElement iefc = null;
        myPluginElement.TryGetValue(typeName, out iefc);
        return iefc;
    }

    /// <summary>
    /// Opens the file read-only and lets others read it too, decoding with TextEncoding; subclasses
    /// can override this to read sources from elsewhere.
    /// </summary>
    protected virtual StreamReader GetStreamReader(string source) {
        return new StreamReader(new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read), myTextEncoding);
    }

    /// <summary>
    /// FileMode.Create makes a new file or truncates an existing one, and FileShare.None locks it
    /// while the writer is open.
    /// </summary>
    protected virtual StreamWriter GetStreamWriter(string destination) {
        return new StreamWriter(new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None), myTextEncoding);
    }

    /// <summary>
    /// The cache key ignores case, so "A.txt" and "a.txt" share one entry; ClearModuleCache forces
    /// the next call to parse the file again.
    /// </summary>
    public ModuleInfo ParseModule(string source) {
        ModuleInfo mi = null;
        if (!myModuleCache.TryGetValue(source, out mi)) {
            mi = ModuleInfo.Parse(GetStreamReader, source);
            myModuleCache.Add(source, mi);
        }
        return mi;
    }

    public void ClearModuleCache() {
        myModuleCache.Clear();
    }

    public virtual void Fire() {
        // Environment
        Element env;
        // Environment.ini is read as ASCII, because the configured encoding is not known until
        // this file has been read.
        using (StreamReader sr = new StreamReader(new FileStream("Environment.ini", FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.ASCII)) {
            env = Element.Load(sr, "Environment", typeof(UserElement))[0];
        }
        // Takes the Encoding property of the first [tag] section; the file needs at least one
        // section that declares this key.
        myTextEncoding = Encoding.GetEncoding(env.GetData("Encoding").AsString());

        // 外部DLL/プラグインからのコマンドをインポート
        foreach (string dllPath in Directory.GetFiles("Plugin", "*.dll")) {
            // The plugin path is made absolute first, because Assembly.LoadFile rejects relative
            // paths.
            Assembly asm = Assembly.LoadFile(Path.GetFullPath(dllPath));
            if (asm != null) {
                List<string> commandProcs = new List<string>();
                foreach (Type type in asm.GetExportedTypes()) {
                    if (type.IsPublic && type.IsClass && !type.IsAbstract) {
                        if (type.GetInterface("IHasCommand") != null) {
                            commandProcs.Add(type.FullName);
                        }
                        if (type.GetInterface("IHasElement") != null) {
                            // One instance is created for each handler class, and it serves every
                            // type name that GetTypeNames returns.
                            IHasElement iefc = (IHasElement)asm.CreateInstance(type.FullName);
                            foreach (string name in iefc.GetTypeNames()) {
                                if (!myPluginElement.ContainsKey(name)) {
                                    myPluginElement.Add(name, iefc);
                                } else {
                                    throw new Exception(name + " already exist in other plugin.");
                                }
                            }
                        }
                    }
                }
                if (commandProcs.Count > 0) {
                    // Only the full names of the command types are passed on, and only when the
                    // assembly has at least one.
                    ScriptEngine.AddCommandProcessor(asm, commandProcs);
                }
            }
        }
    }
    
    public virtual void Extinguisher() {
    }
}
