/*
 * Wraps a protocol communication object with controls for its serial port, addressing, baud rate
 * and timeout. One constructor optionally swaps the global log factory, then builds the
 * communication through a factory; the other takes a ready one. Every member reads or writes
 * through the shared _kmpCommunication and its SerialSettings. The overloads with an out string
 * turn exceptions into a false return plus the message. InternalClose is protected and honours
 * StayOpen, unlike the public Close.
 */
using System;
using System.IO.Ports;
using Keystone.Protocol.Transport;
using System.Management;
using System.Threading;
using Keystone.Protocol.Utilities;
using Keystone.Protocol.Apl;

namespace Keystone
{
    public class KeystoneBase
    {
        /// <summary>
        /// When true, InternalClose leaves the port open between operations instead of closing it.
        /// </summary>
        public Boolean StayOpen { get; set; } = false;
        protected Keystone.Protocol.Apl.ICommunication _kmpCommunication;
        public KeystoneBase(string comPort, int BaudRate, uint Retries, int timeout, StopBits stopbits, Func<Type, Keystone.Utilities.Log.ILog> logtype = null)
        {
            // The global log factory is replaced only when one is supplied; null keeps the factory
            // already set.
            if(logtype!=null)
                Keystone.Utilities.Log.LogManager.GetLog = logtype;

            _kmpCommunication = KmpCommunicationFactory.GetKmpCommunication(comPort, timeout, Retries, BaudRate, stopbits);
        }
        /// <summary>
        /// Takes an existing communication object, so no port, baud or timeout settings are applied
        /// here.
        /// </summary>
        internal KeystoneBase(Keystone.Protocol.Apl.ICommunication icom)
        {
            _kmpCommunication = icom;
        }
        public int Timeout
        {
            get
            {
                return _kmpCommunication.Timeout;
            }
            set
            {
                _kmpCommunication.Timeout = value;
            }
        }

        public void SetBasicAddress(byte addr)
        {
            // A false result means the address change was refused because an exchange is running,
            // and it is raised as a KeystoneException.
            if ( !_kmpCommunication.SetBasicAddress(addr))
                throw new KeystoneException("Could not change basic address as work is in progress");
        }

        public void SetExtendedAddress(UInt16 dest, UInt16 source, Keystone.Protocol.Dll.ExtendedRevision rev)
        {
            
            if ( !_kmpCommunication.SetExtendedAddress(dest, source, rev))
                 throw new KeystoneException("Could not change extended address as work is in progress");

        }

        public void SetBaudRate(int BaudRate)
        {
            _kmpCommunication.SerialSettings.Baud = BaudRate;
        }

        public void Close()
        {
            // Checking IsOpen first makes Close on an already closed port do nothing.
            if (_kmpCommunication.SerialSettings.IsOpen)
                _kmpCommunication.SerialSettings.Close();        
        }

        protected void InternalClose()
        {
            // The port is closed only if it is open and StayOpen is false; in every other case the
            // call just sleeps 5 ms.
            if (_kmpCommunication.SerialSettings.IsOpen && !StayOpen)
            {
                _kmpCommunication.SerialSettings.Close();
            }
            else
            {
                System.Threading.Thread.Sleep(5);
            }
        }

        public string GetComPort()
        {
            return _kmpCommunication.SerialSettings.PortName;
        }

        public void Open()
        {
            // Checking IsOpen first makes a second Open call do nothing.
            if (_kmpCommunication.SerialSettings.IsOpen == false)
                _kmpCommunication.SerialSettings.Open();
        }

        public bool Open(out string ErrorMessage)
        {
            ErrorMessage = "";
            try
            {
                Open();
            }
            catch (Exception err)
            {
                // ErrorMessage was set to empty just above, so after this append it holds only the
                // exception message.
                ErrorMessage += err.Message;
                return false;
            }
            return true;
        }

        public bool Close(out string ErrorMessage)
        {
            ErrorMessage = "";
            try
            {
                Close();
            }
            catch (Exception err)
            {
                ErrorMessage += err.Message;
                return false;
            }
            return true;
        }


        public void SetComPort(string comPort)
        {
            _kmpCommunication.SerialSettings.PortName = comPort;
        }

        public void SetComPort(string comPort, int BaudRate)
        {
            _kmpCommunication.SerialSettings.PortName = comPort;
            _kmpCommunication.SerialSettings.Baud = BaudRate;
        }

        virtual public bool SetComPort(string comPort, out string ErrorMessage)
        {
            // Reuses the current baud rate, so only the port name changes.
            return SetComPort(comPort, _kmpCommunication.SerialSettings.Baud, out ErrorMessage);       
        }

        public bool SetComPort(string comPort, int BaudRate, out string ErrorMessage)
        {
            ErrorMessage = "";
            // The setters run in order, so if the port name is accepted and the baud rate then
            // throws, the new name stays set while false is returned.
            try
            {
                _kmpCommunication.SerialSettings.PortName = comPort;
                _kmpCommunication.SerialSettings.Baud = BaudRate;
            }
            catch (Exception err)
            {
                ErrorMessage = err.Message;
                return false;
            }
            return true;
        }



    }
}
