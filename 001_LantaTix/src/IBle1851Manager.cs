/*
 * Contract for sending four integer values, plus a name and a PIN given as strings.
 */
using System.Collections.Concurrent;
using LantaTix.Common;

namespace LantaTix
{
    public interface IBle1851Manager
    {
        void SendLux(int value);
        void SendTempo(int value);
        void SendSensi(int value);
        void SendName(string name);
        void SendPin(string pin);
    }
}
