// Stand-in for the iOS / Mac Catalyst lifecycle events of Microsoft.Maui.LifecycleEvents, which
// only the platform builds of MAUI carry. The events are registered with MAUI's lifecycle service
// as the platform would; the host stand-in raises SceneDidDisconnect when it quits.
namespace Microsoft.Maui.LifecycleEvents
{
    public interface IiOSLifecycleBuilder : ILifecycleBuilder { }

    public static class iOSLifecycle
    {
        public delegate void SceneDidDisconnect(object scene);
    }

    public static class iOSLifecycleExtensions
    {
        public static ILifecycleBuilder AddiOS(this ILifecycleBuilder builder, Action<IiOSLifecycleBuilder> configure)
        {
            configure(new iOSLifecycleBuilder(builder));
            return builder;
        }

        public static IiOSLifecycleBuilder SceneDidDisconnect(this IiOSLifecycleBuilder builder, iOSLifecycle.SceneDidDisconnect del)
        {
            builder.AddEvent(nameof(iOSLifecycle.SceneDidDisconnect), del);
            return builder;
        }

        private sealed class iOSLifecycleBuilder(ILifecycleBuilder inner) : IiOSLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => inner.AddEvent(eventName, action);
        }
    }
}
