/*
 * Holds one screen's serial-port settings and its RS232 command list as a serializable record.
 * AreNonCommandsFieldsEquals compares only the port settings, so a port change can be told apart
 * from command edits. The parameterless constructor starts with an empty list, while the full
 * constructor keeps the list it is given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorroRen.Common
{
    /// <summary>
    /// A view of the data concerning the configuration of the RS232 commands, and the RS232 port
    /// behavior per screen.
    /// </summary>
    [DataContract]
    public sealed class ScreenRS232CommandConfiguration
    {
        [DataMember]
        public Guid FaceID { get; set; }
        [DataMember]
        public int BaudRate { get; set; }
        [DataMember]
        public string PortName { get; set; }
        /// <summary>
        /// Parity, Handshake and NbStopBits are Guid identifiers rather than enum values, so they
        /// are compared by identifier.
        /// </summary>
        [DataMember]
        public Guid Parity { get; set; }
        [DataMember]
        public int BitsPerByte { get; set; }
        [DataMember]
        public Guid Handshake { get; set; }
        [DataMember]
        public Guid NbStopBits { get; set; }
        [DataMember]
        public bool IsBigEndian { get; set; }
        [DataMember]
        public List<RS232Command> Commands { get; set; }

        public ScreenRS232CommandConfiguration()
        {
            Commands = new List<RS232Command>();
        }

        public bool AreNonCommandsFieldsEquals(ScreenRS232CommandConfiguration c)
        {
            // A null argument counts as unequal instead of throwing.
            if (c == null)
            {
                return false;
            }

            // String == on PortName is ordinal and case-sensitive, so "COM1" and "com1" differ.
            // Commands are not compared.
            return c.FaceID == this.FaceID &&
                c.BaudRate == this.BaudRate &&
                c.BitsPerByte == this.BitsPerByte &&
                c.Handshake == this.Handshake &&
                c.IsBigEndian == this.IsBigEndian &&
                c.NbStopBits == this.NbStopBits &&
                c.Parity == this.Parity &&
                c.PortName == this.PortName;
        }

        public ScreenRS232CommandConfiguration(Guid faceID, int baudRate, string portName, Guid parity, int bitsPerByte, Guid handshake, Guid nbStopBits, bool isBigEndian, List<RS232Command> commands)
        {
            FaceID = faceID;
            BaudRate = baudRate;
            PortName = portName;
            Parity = parity;
            BitsPerByte = bitsPerByte;
            Handshake = handshake;
            NbStopBits = nbStopBits;
            IsBigEndian = isBigEndian;
            // The list reference is stored as passed, so it may be null, and later changes made by
            // the caller show up here.
            Commands = commands;
        }
    }
}
