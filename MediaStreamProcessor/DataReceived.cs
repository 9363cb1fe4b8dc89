/*
 * Event data holding a received string, the process it came from and the time it was received.
 */
using System;

namespace MediaStreamProcessor
{
    public class DataReceived : EventArgs
    {
        public String Data { set; get; }
        public System.Diagnostics.Process Process { set; get; }
        public DateTime DateTimeReceived { set; get; }
    }
}
