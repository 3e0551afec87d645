// Stand-in for BRAVANIA.Core.Abstractions, the platform's storage plug-in: a console log,
// state paths under one root folder, and a JSON store on Newtonsoft.Json.
using Newtonsoft.Json;

namespace BRAVANIA.Core.Abstractions;

public interface ILogService
{
    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? exception = null);
}

public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Console.WriteLine("[INFO] " + message);

    public void Warn(string message) => Console.WriteLine("[WARN] " + message);

    public void Error(string message, Exception? exception = null)
        => Console.WriteLine("[ERROR] " + message + (exception is null ? string.Empty : " " + exception.Message));
}

public interface IStoragePathService
{
    string GetStatePath(string area, string fileName);
}

public sealed class StoragePathService : IStoragePathService
{
    private readonly string _root;

    public StoragePathService(string root) => _root = Path.GetFullPath(root);

    public string GetStatePath(string area, string fileName) => Path.Combine(_root, area, fileName);
}

public interface IJsonStore
{
    /// <summary>Default for a missing file; Newtonsoft's JsonException for a malformed one.</summary>
    T? ReadOrDefault<T>(string path);

    /// <summary>Writes a temporary file beside the target, then moves it over the target.</summary>
    void WriteAtomic<T>(string path, T value);
}

public sealed class JsonStore : IJsonStore
{
    public T? ReadOrDefault<T>(string path)
        => File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;

    public void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented));
        File.Move(temp, path, overwrite: true);
    }
}
