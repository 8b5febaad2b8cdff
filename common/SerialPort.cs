using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// The drivers' serial line: the virtual COM port of the data collector, on System.IO.Ports.SerialPort.
/// </summary>
public class SerialPort
{
    System.IO.Ports.SerialPort port = new System.IO.Ports.SerialPort();

    public bool PortOpen(string portName, int baudrate, bool dtr, bool rts)
    {
        try
        {
            port.PortName = portName;
            port.BaudRate = baudrate;
            port.DtrEnable = dtr;
            port.RtsEnable = rts;
            port.Open();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void ResetPort(int baudrate, bool dtr, bool rts)
    {
        port.BaudRate = baudrate;
        port.DtrEnable = dtr;
        port.RtsEnable = rts;
        port.DiscardInBuffer();
        port.DiscardOutBuffer();
    }

    public void WritePort(byte[] data, int offset, int length)
    {
        port.Write(data, offset, length);
    }

    /// <summary>
    /// Gathers what comes in until at least length bytes have come, or, with untilCR, until a
    /// 0x0D has come, or until timeout ms pass; data gets all that was gathered.
    /// </summary>
    public void ReadPort(ref byte[] data, int timeout, int length, bool untilCR)
    {
        List<byte> received = new List<byte>();
        Stopwatch clock = Stopwatch.StartNew();

        while (received.Count < length)
        {
            if (port.BytesToRead > 0)
            {
                // A frame is taken a byte at a time, so what follows its 0x0D stays for the next read.
                byte[] chunk = new byte[untilCR ? 1 : port.BytesToRead];
                int n = port.Read(chunk, 0, chunk.Length);
                for (int i = 0; i < n; i++) received.Add(chunk[i]);
                if (untilCR && received[received.Count - 1] == 0x0D) break;
            }
            else if (clock.ElapsedMilliseconds >= timeout)
            {
                break;
            }
            else
            {
                Thread.Sleep(1);
            }
        }
        data = received.ToArray();
    }

    /// <summary>
    /// One frame: up to and with its closing 0x0D, or what came before timeout ms passed.
    /// </summary>
    public void ReadPort(ref byte[] data, int timeout)
    {
        ReadPort(ref data, timeout, int.MaxValue, true);
    }

    public void PortClose()
    {
        if (port.IsOpen) port.Close();
    }

    public void GetSerialPortNames(ref List<string> names)
    {
        names.AddRange(System.IO.Ports.SerialPort.GetPortNames());
    }
}
