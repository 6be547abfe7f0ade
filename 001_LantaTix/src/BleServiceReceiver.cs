/*
 * Turns the intents sent by BleService.BroadcastUpdate back into IBleConnectable.ProcessAction
 * calls, one branch per action string. Actions that match none of the branches are ignored.
 */
using System;

using Android.Bluetooth;
using Android.Content;
using Android.Util;

namespace LantaTix
{
    /// <summary>
    /// Broadcast receiver for Bluetooth LE service messages.
    /// </summary>
    /// <remarks>
    /// Marshals service messages into an IBleConnectable instance.
    /// </remarks>
    class BleServiceReceiver : BroadcastReceiver
    {
        private readonly IBleConnectable connectable;

        public BleServiceReceiver(IBleConnectable connectable)
        {
            this.connectable = connectable;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            var action = intent.Action;
            // A missing status extra reads as Failure, so an intent without one is never taken as
            // success.
            var status = (GattStatus)intent.GetIntExtra(Parameters.Status, (int)GattStatus.Failure);
            // Null when the intent carries no UUID, as with the connect and disconnect broadcasts.
            var uuid = (Java.Util.UUID)intent.GetSerializableExtra(Parameters.Uuid);

            if (action == BleService.ActionGattConnected)
            {
                // The connected action passes the device name instead of a UUID and data.
                connectable.ProcessAction(BleService.ActionGattConnected, status, intent.GetStringExtra(Parameters.DeviceName));
            }
            else if (action == BleService.ActionGattDisconnected)
            {
                connectable.ProcessAction(BleService.ActionGattDisconnected, status, null);
            }
            else if (action == BleService.ActionGattServicesDiscovered)
            {
                connectable.ProcessAction(BleService.ActionGattServicesDiscovered, status, uuid, null);
            }
            else if (action == BleService.ActionDataAvaiable)
            {
                byte[] data = null;

                // The payload is taken only on success; for any other status the connectable
                // receives null data.
                if (status == GattStatus.Success)
                    data = intent.GetByteArrayExtra(Parameters.Data);

                connectable.ProcessAction(BleService.ActionDataAvaiable, status, uuid, data);
            }
            else if (action == BleService.ActionDataWritten)
            {
                connectable.ProcessAction(BleService.ActionDataWritten, status, uuid, null);
            }
        }
    }
}
