using System.Reflection;
using Tkvsc.Plugins;

[assembly: TkvscPlugin(typeof(Tkvsc.Plugins.Tests.TestPlugin))]

namespace Tkvsc.Plugins.Tests;

public sealed class TestPlugin : IGamePlugin
{
    public void Configure(IPluginBuilder builder) => builder.AddFormat("text", new TextFormat());
}

sealed class TextFormat : IFormatHandler
{
    public string Read(byte[] data, string logicalPath) => "";
    public byte[] Write(byte[] original, string text, string logicalPath) => [];
}

sealed class Builder : IPluginBuilder
{
    public readonly Dictionary<string, IFormatHandler> Formats = new();
    public IPluginHost Host => null!;
    public void AddFormat(string kind, IFormatHandler handler) => Formats[kind] = handler;
    public void UseCompression(ICompressionBackend backend) { }
    public void AddArchiveFormat(IArchiveFormat format) { }
    public void AddCommand(string name, PluginCommand handler) { }
}

public class PluginContractTests
{
    [Fact]
    public void PluginIsFoundThroughItsAttributeAndRegistersAFormat()
    {
        var attribute = typeof(PluginContractTests).Assembly.GetCustomAttribute<TkvscPluginAttribute>()!;
        Assert.Equal(PluginApi.Version, attribute.ApiVersion);
        var builder = new Builder();
        ((IGamePlugin)Activator.CreateInstance(attribute.PluginType)!).Configure(builder);
        Assert.False(builder.Formats["text"].Matches("SARC"u8));
    }
}
