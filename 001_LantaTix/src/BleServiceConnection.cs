/*
 * Links a bound BleService to an IBleConnectable. BleService.OnBind returns a BleServiceBinder
 * that wraps the service itself. When Android reports the binding, the connection unwraps the
 * service and hands it to the connectable; on disconnect, it tells the connectable to drop it. The
 * connectable's Service property guards both directions, so a repeated connect, or a disconnect
 * when no service is held, is only logged.
 */
using System;
using System.Linq;

using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Util;

namespace LantaTix
{
    /// <summary>
    /// Binder for Bluetooth LE services.
    /// </summary>
    public class BleServiceBinder : Binder
    {
        //  service returned from binding
        private readonly BleService service;

        /// <summary>
        /// Holds the service instance so that clients bound in the same process can reach it
        /// directly.
        /// </summary>
        public BleServiceBinder(BleService service)
        {
            this.service = service;
        }

        public BleService GetService()
        {
            return service;
        }
    }

    /// <summary>
    /// Service connection for the Bluetooth LE service.
    /// </summary>
    /// <remarks>
    /// Binds the service provided by provided the IBleConnectable instance.
    /// </remarks>
    public class BleServiceConnection : Java.Lang.Object, IServiceConnection
    {
        private readonly IBleConnectable connectable;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connectable">Connectable.</param>
        public BleServiceConnection(IBleConnectable connectable)
        {
            // Null is rejected here because both callbacks below dereference the connectable.
            if (connectable == null)
                throw new ArgumentNullException(nameof(connectable));

            this.connectable = connectable;

            Platform.Debug("BLE CONNECTION({0:X}): created new connection", GetHashCode());
        }

        public void OnServiceConnected(ComponentName name, IBinder binder)
        {
            Platform.Debug("BLE CONNECTION({0:X}): OnServiceConnected({1},{2})", GetHashCode(), name, binder);

            var serviceBinder = binder as BleServiceBinder;
            // A binder of another type, or a connectable that already holds a service, leaves the
            // existing state untouched.
            if (serviceBinder != null && connectable.Service == null)
            {
                var service = serviceBinder.GetService();

                Platform.Debug("BLE CONNECTION({0:X}): connecting IBleConnectable({1:X}) to service {2:X}", GetHashCode(), connectable.GetHashCode(), service.GetHashCode());

                connectable.OnServiceConnected(service);
            }
            else
            {
                Platform.Debug("BLE CONNECTION({0:X}): wrong binder or service already connected", GetHashCode());
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            Platform.Debug("BLE CONNECTION({0:X}): OnServiceConnected({1},{2})", GetHashCode(), name);

            // The notification is skipped when the connectable reports no service, so its
            // OnServiceDisconnected runs only while a service is held.
            if (connectable.Service != null)
            {
                Platform.Debug("BLE CONNECTION({0:X}): disconnecting IBleConnectable({1:X}) from service {2:X}", GetHashCode(), connectable.GetHashCode(), connectable.Service.GetHashCode());

                connectable.OnServiceDisconnected();
            }
            else
            {
                Platform.Debug("BLE CONNECTION({0:X}): service not connected", GetHashCode());
            }
        }
    }
}
