/*
 * Provides one process-wide serializer, which a SimpleInjector container builds from a
 * StringBuilder and a JsonWriter over that builder, both registered as singletons.
 */
using System.Text;
using LitJson;
using SimpleInjector;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess
{
    public class InterprocessNotificationSerializerFactory
    {
        /// <summary>
        /// Static initialization runs once, so every caller of
        /// GetInterprocessNotificationSerializer gets this same instance and shares its buffer.
        /// </summary>
        private static readonly InterprocessNotificationSerializer InterprocessNotificationSerializer = SetupInversionOfControlContainer();

        public static InterprocessNotificationSerializer GetInterprocessNotificationSerializer()
        {
            return InterprocessNotificationSerializer;
        }

        private static InterprocessNotificationSerializer SetupInversionOfControlContainer()
        {
            var container = new Container();

            var stringBuilder = new StringBuilder();
            var jsonWriter = new JsonWriter(stringBuilder);

            container.RegisterSingleton(typeof(StringBuilder), stringBuilder);
            container.RegisterSingleton(typeof(JsonWriter), jsonWriter);
            container.Verify();

            return container.GetInstance<InterprocessNotificationSerializer>();
        }
    }
}
