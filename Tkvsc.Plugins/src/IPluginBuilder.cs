/*
 * Registration surface passed to Configure: formats keyed by kind, commands by name, compression
 * and archive formats.
 */
namespace Tkvsc.Plugins;

public interface IPluginBuilder
{
    IPluginHost Host { get; }
    void AddFormat(string kind, IFormatHandler handler);
    void UseCompression(ICompressionBackend backend);
    void AddArchiveFormat(IArchiveFormat format);
    void AddCommand(string name, PluginCommand handler);
}
