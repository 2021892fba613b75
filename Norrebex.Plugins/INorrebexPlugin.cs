/*
 * Identity, plus start-up with a host context and shutdown.
 */
namespace Norrebex.Plugins;

public interface INorrebexPlugin
{
    string Id { get; }
    string Name { get; }
    string Version { get; }
    void Initialize(INorrebexContext context);
    void Shutdown();
}
