/*
 * Base class for extension services that wrap a typed payload as XML in an ExtensionRequest tagged
 * with the service's provider key, and unwrap the payload from an ExtensionResponse.
 */
using System;
using System.Reflection;
using Agatha.Common;
using Elnero.Playback.Shared;
using Elnero.Playback.Shared.Attributes;
using TorroRen.Common;

namespace Elnero.Splash.Player.Extension {
  public abstract class BaseExtensionService {
    protected Guid providerKey;

    protected BaseExtensionService() {
      // GetType() returns the runtime subclass, so the attribute must be on the derived service,
      // not on this base.
      var attribute = Elnero.Playback.Shared.Reflection.GetCustomAttribute<RequestResponseProviderKeyAttribute>(GetType());
      if (attribute == null) {
        throw new InvalidOperationException("Extension service must specify a provider key");
      }

      providerKey = attribute.RequestResponseProviderKey;
    }

    protected ExtensionRequest CreateRequest<T>(T payload) {
      return new ExtensionRequest() {
        RequestResponseProviderKey = providerKey,
        Payload = SerializationHelper.Serialize(payload)
      };
    }

    protected T UnpackResponse<T>(Response response) {
      var extensionResponse = response as ExtensionResponse;
      // A null response also fails this check and throws.
      if (!(response is ExtensionResponse)) {
        throw new InvalidOperationException("Response must be ExtensionResponse");
      }

      return SerializationHelper.Deserialize<T>(extensionResponse.Payload);
    }
  }
}
