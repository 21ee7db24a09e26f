/*
 * Event arguments that carry a byte array, held by reference exactly as passed to the constructor.
 */
using System;
using System.IO.Ports;
using System.Security.Cryptography.X509Certificates;

namespace Cytanor.Com.Serial
{
    public class SerialDataEventArgs : EventArgs
    {
        public Byte[] Data;
        public SerialDataEventArgs(Byte[] dataInByteArray)
        {
            Data = dataInByteArray;
        }
    }
}
