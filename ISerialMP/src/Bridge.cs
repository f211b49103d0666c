/*
 * Relays traffic between two ports: bytes arriving on the master are written to the slave, and
 * bytes from the slave go to the master. One receive handler serves both sides and picks the
 * direction from the sender. The master fixes the framing mode and line terminator, and these are
 * copied onto any slave or replacement master so both sides frame alike. When a side drops, its
 * handlers are removed and its slot is cleared, so SetSlave or SetMaster can attach a new port.
 * The bridge's own ConnectionChanged fires only once neither side is open.
 */
using System;

namespace ISerialMP
{
    public class Bridge
    {

        public ISerial Master { get; protected set; }
        public ISerial Slave { get; protected set; }
        protected RxMode mode = RxMode.Event_NewLine;
        protected char terminator = '\r';
        public string Name { get; protected set; }

        public event EventHandler<OperationResult> ConnectionChanged;


        public Bridge(ISerial master_, string name_)
        {
            Master = master_;
            Name = name_;
            try
            {
                // Only event modes are accepted because the bridge is driven entirely by
                // DataReceived. On any other mode the exception is caught below, so no handlers
                // are attached and the bridge stays inert.
                if (Master.Mode != RxMode.Event_NewLine && Master.Mode != RxMode.Event_Timeout) throw new InvalidOperationException("Only RxMode Event Supported");
                mode = Master.Mode;
                terminator = Master.LineTerminator;
                Master.ConnectionChanged += portConnectionChanged;
                Master.DataReceived += portDataReceived;
            }
            catch (Exception ex) {
                Console.WriteLine(ex.ToString());
            }
        }

        public void Destroy()
        {
            if (Master != null) Master.DataReceived -= portDataReceived;
            if (Master != null) Master.ConnectionChanged -= portConnectionChanged;
            if (Slave != null) Slave.DataReceived -= portDataReceived;
            if (Slave != null) Slave.ConnectionChanged -= portConnectionChanged;
            Master?.Close();
            Slave?.Close();
        }

        public void SetSlave(ISerial slave_)
        {
            // A port is taken only when the slot is empty, so a second call while a slave is
            // attached is ignored.
            if (Slave == null)
            {
                Slave = slave_;
                Slave.Mode = mode;
                Slave.LineTerminator = terminator;
                Slave.ConnectionChanged += portConnectionChanged;
                Slave.DataReceived += portDataReceived;
            }
        }
        public void SetMaster(ISerial master_)
        {
            if (Master == null)
            {
                Master = master_;
                Master.Mode = mode;
                Master.LineTerminator = terminator;
                Master.ConnectionChanged += portConnectionChanged;
                Master.DataReceived += portDataReceived;
            }
        }

        private void portDataReceived(object? sender, ByteBuffer e)
        {
            if (sender is ISerial port)
            {
                if (mode == RxMode.Event_NewLine)
                {
                    // In line mode the port has already stripped the terminator, so it is put back
                    // before forwarding. For example, a master line "AT\r" arrives here as "AT"
                    // and goes to the slave as "AT\r".
                    e.Add((byte)terminator);
                }
                if (port == Master)
                {
                    Slave?.Write(e.ToArray());
                }
                else if (port == Slave)
                {
                    Master?.Write(e.ToArray());
                }

            }
        }

        private void portConnectionChanged(object? sender, OperationResult e)
        {
            if (!e.Result)
            {
                if (sender is ISerial port)
                {
                    port.ConnectionChanged -= portConnectionChanged;
                    port.DataReceived -= portDataReceived;
                }
                // The bridge reports the drop only after both sides are down; a single side
                // failing is handled silently.
                if (!(Master?.IsOpen ?? false)
                    && !(Slave?.IsOpen ?? false))
                {
                    ConnectionChanged?.Invoke(this, e);
                }
                // Clearing the reference after the open check frees the slot for a replacement
                // port.
                if (sender == Slave) Slave = null;
                else if (sender == Master) Master = null;
            }
        }
    }
}
