/*
 * Creates notification handlers for IPC connection handles, each pairing its handle with a
 * serializer built once in the constructor.
 */
using System.Text;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess;
using LitJson;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Factories
{
    public class InterprocessNotificationHandlerFactory : IInterprocessNotificationHandlerFactory
    {
        private readonly InterprocessNotificationSerializer _interprocessNotificationSerializer;
        
        public InterprocessNotificationHandlerFactory()
        {
            var stringBuilder = new StringBuilder();
            var jsonWriter = new JsonWriter(stringBuilder);
            _interprocessNotificationSerializer = new InterprocessNotificationSerializer(stringBuilder, jsonWriter);
        }

        public InterprocessNotificationHandler CreateInterprocessNotificationHandler(int connectionHandle)
        {
            // Every handler from this factory gets the same serializer instance, and so writes
            // into the same string builder and JSON writer.
            return new InterprocessNotificationHandler(connectionHandle, _interprocessNotificationSerializer);
        }
    }
}
