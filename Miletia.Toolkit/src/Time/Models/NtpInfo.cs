/*
 * Builds and decodes NTP packets in one 48-byte buffer. The constructor fills it as a client
 * request stamped with the current UTC transmit time. UpdateFrom copies a server reply over that
 * same buffer, and LoadValues decodes the header fields and the four packet timestamps into
 * properties. Delay and offset are then derived from those timestamps plus the caller's local
 * reception time. Timestamps are 8 bytes each, 32-bit seconds then a 32-bit fraction, and SetDate
 * and GetMilliseconds convert between that layout and milliseconds since the epoch.
 */
using System;
using System.Net;

namespace Miletia.Toolkit.Time.Models
{
    /// <summary>
    /// 48-byte NTP packet: builds the client request and parses a server reply, with times in
    /// milliseconds since 1900-01-01.
    /// </summary>
    public class NtpInfo
    {
        /// <summary>
        /// Size of the request and of the only reply length accepted, and the length of the
        /// internal buffer.
        /// </summary>
        public const int NtpDataLength = 48;

        /// <summary>
        /// The reference id spans bytes 12-15, and each timestamp spans 8 bytes from its offset.
        /// The four timestamp fields therefore fill bytes 16-47 and end exactly at the buffer
        /// length.
        /// </summary>
        private const byte OffReferenceId = 12;
        private const byte OffReferenceTimestamp = 16;
        private const byte OffOriginateTimestamp = 24;
        private const byte OffReceiveTimestamp = 32;
        private const byte OffTransmitTimestamp = 40;

        private readonly byte[] _data;

        /// <summary>
        /// Returns the internal array itself, not a copy, so it holds the request until UpdateFrom
        /// overwrites it with the reply bytes.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return this._data;
            }
        }

        public NtpMode Mode { get; private set; }

        public NtpLeapIndicator LeapIndicator { get; private set; }

        public NtpStratum Stratum { get; private set; }

        public uint PollInterval { get; private set; }

        public double Precision { get; private set; }

        public byte VersionNumber { get; private set; }

        public string ReferenceId { get; private set; }

        public double RootDispersion { get; private set; }

        public double RootDelay { get; private set; }

        public DateTime ReferenceTimestamp { get; private set; }

        public DateTime OriginateTimestamp { get; private set; }

        public DateTime ReceiveTimestamp { get; private set; }

        public DateTime TransmitTimestamp { get; private set; }

        /// <summary>
        /// Taken from the caller, not from the packet; it serves as the local arrival time in the
        /// delay and offset formulas.
        /// </summary>
        public DateTime ReceptionTimestamp { get; private set; }

        public int RoundTripDelay { get; private set; }

        public int LocalClockOffset
        {
            get; 
            private set;
        }

        public NtpInfo()
        {
            this._data = new byte[NtpDataLength];
            // 27 sets leap indicator 0, version 3 and mode 3 (client) in the first byte.
            this._data[0] = 27;
            for (int i = 1; i < NtpDataLength; i++)
            {
                this._data[i] = 0;
            }

            // The request's transmit time is echoed by the server as the originate timestamp used
            // in the offset formula.
            this.SetDate(OffTransmitTimestamp, DateTime.UtcNow);
        }

        /// <summary>
        /// Copies into the existing buffer rather than replacing it, so references obtained from
        /// Data stay valid. Both checks throw before any byte is copied, so a rejected reply leaves
        /// the previous bytes and properties unchanged.
        /// </summary>
        public void UpdateFrom(byte[] data, DateTime receptionTimestamp)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // Replies of any other length, including those with extension fields, are rejected.
            if (data.Length != NtpDataLength)
            {
                throw new ArgumentException("The parameter is not a NTP datagram", "data");
            }

            for (int i = 0; i < NtpDataLength; i++)
            {
                this._data[i] = data[i];
            }

            this.LoadValues(receptionTimestamp);
        }

        /// <summary>
        /// The order matters. SetReferenceId reads Stratum and VersionNumber, so it must follow
        /// both. The delay and offset steps need all four timestamps, so they come last.
        /// </summary>
        private void LoadValues(DateTime receptionTimestamp)
        {
            this.SetMode();
            this.SetLeapIndicator();
            this.SetStratum();
            this.SetPollInterval();
            this.SetPrecision();
            this.SetVersionNumber();
            this.SetReferenceId();
            this.SetRootDispersion();
            this.SetRootDelay();
            this.SetReferenceTimestamp();
            this.SetOriginateTimestamp();
            this.SetReceiveTimestamp();
            this.SetTransmitTimestamp();
            this.SetReceptionTimestamp(receptionTimestamp);
            this.SetRoundTripDelay();
            this.SetLocalClockOffset();
        }

        private void SetMode()
        {
            // The low three bits hold the mode; for example a first byte of 28 (binary 00011100)
            // gives 4.
            this.Mode = (NtpMode)(this._data[0] & 7);
        }

        private void SetLeapIndicator()
        {
            // The top two bits hold the leap indicator; bits 3-5 hold the version and the low
            // three the mode.
            this.LeapIndicator = (NtpLeapIndicator)(this._data[0] >> 6);
        }

        private void SetStratum()
        {
            byte b = this._data[1];
            // Byte 1 maps as follows: 0 is unspecified, 1 is primary, 2 to 15 are secondary and 16
            // to 255 are reserved.
            if (b == 0)
            {
                this.Stratum = NtpStratum.Unspecified;
                return;
            }
            if (b == 1)
            {
                this.Stratum = NtpStratum.PrimaryReference;
                return;
            }
            if (b <= 15)
            {
                this.Stratum = NtpStratum.SecondaryReference;
                return;
            }

            this.Stratum = NtpStratum.Reserved;
        }

        private void SetPollInterval()
        {
            // Byte 2 is a power-of-two exponent; a value of 6 gives 64.
            this.PollInterval = (uint)Math.Round(Math.Pow(2.0, this._data[2]));
        }

        private void SetPrecision()
        {
            // Byte is read unsigned here, so a typical negative precision exponent comes out as a
            // very large value.
            this.Precision = 1000.0 * Math.Pow(2.0, this._data[3]);
        }

        private void SetVersionNumber()
        {
            // Mask 56 keeps bits 3-5; the request byte 27 (binary 00011011) yields version 3.
            this.VersionNumber = (byte)((this._data[0] & 56) >> 3);
        }

        private void SetReferenceId()
        {
            // Stays as the result for reserved strata, for secondary strata with a version other
            // than 3 or 4, and when the version 3 lookup throws or returns null.
            var referenceId = "N/A";

            switch (this.Stratum)
            {
                case NtpStratum.Unspecified:
                case NtpStratum.PrimaryReference:
                    referenceId = string.Empty;
                    // Each of the four bytes becomes one character, so a reply carrying a short
                    // text source code yields that text.
                    referenceId += (char)this._data[12];
                    referenceId += (char)this._data[13];
                    referenceId += (char)this._data[14];
                    referenceId += (char)this._data[15];
                    break;
                default:
                    if (this.Stratum == NtpStratum.SecondaryReference)
                    {
                        switch (this.VersionNumber)
                        {
                            case 3:
                                {
                                    var address = this._data[12].ToString() + "." + this._data[13] + "." + this._data[14] + "." + this._data[15];
                                    try
                                    {
                                        if (Dns.GetHostEntry(IPAddress.Parse(address)) is { } ipHostEntry)
                                        {
                                            referenceId = string.Format("{0} ({1})", ipHostEntry.HostName, address);
                                        }
                                    }
                                    catch (Exception)
                                    {                                        
                                    }

                                    break;
                                }
                            case 4:
                                {
                                    // Reads eight bytes from offset 12 with the timestamp layout,
                                    // covering bytes 12 through 19, and formats the resulting date
                                    // with the current culture.
                                    var milliseconds = this.GetMilliseconds(OffReferenceId);
                                    var dateTime = new DateTime(1900, 1, 1) + TimeSpan.FromMilliseconds(milliseconds);
                                    referenceId = dateTime.ToString();
                                    break;
                                }
                        }
                    }

                    break;
            }

            this.ReferenceId = referenceId;
        }

        private void SetRootDispersion()
        {
            // 32-bit big-endian value with 16 fractional bits, converted to milliseconds;
            // 0x00010000 gives 1000 ms.
            var fixedPoint = 256 * (256 * (256 * this._data[8] + this._data[9]) + this._data[10]) + this._data[11];
            this.RootDispersion = 1000.0 * (fixedPoint / 65536.0);
        }

        private void SetRootDelay()
        {
            // Uses the same 16.16 fixed-point layout as root dispersion, taken from bytes 4-7.
            var fixedPoint = 256 * (256 * (256 * this._data[4] + this._data[5]) + this._data[6]) + this._data[7];
            this.RootDelay = 1000.0 * (fixedPoint / 65536.0);
        }

        private void SetReferenceTimestamp()
        {
            var milliseconds = this.GetMilliseconds(OffReferenceTimestamp);
            // The result has Kind Unspecified and counts from the 1900 epoch; a seconds field of 1
            // and a fraction of 0 give 1900-01-01 00:00:01.
            this.ReferenceTimestamp = new DateTime(1900, 1, 1) + TimeSpan.FromMilliseconds(milliseconds);
        }

        private void SetOriginateTimestamp()
        {
            var milliseconds = this.GetMilliseconds(OffOriginateTimestamp);
            this.OriginateTimestamp = new DateTime(1900, 1, 1) + TimeSpan.FromMilliseconds(milliseconds);
        }

        private void SetReceiveTimestamp()
        {
            var milliseconds = this.GetMilliseconds(OffReceiveTimestamp);
            this.ReceiveTimestamp = new DateTime(1900, 1, 1) + TimeSpan.FromMilliseconds(milliseconds);
        }

        private void SetTransmitTimestamp()
        {
            var milliseconds = this.GetMilliseconds(OffTransmitTimestamp);
            this.TransmitTimestamp = new DateTime(1900, 1, 1) + TimeSpan.FromMilliseconds(milliseconds);
        }

        private void SetReceptionTimestamp(DateTime receptionTimestamp)
        {
            this.ReceptionTimestamp = receptionTimestamp;
        }

        private void SetRoundTripDelay()
        {
            // Sum of the server interval and the full local interval, which differs from the usual
            // NTP delay formula that subtracts the server's processing time.
            var timeSpan = this.ReceiveTimestamp - this.OriginateTimestamp + (this.ReceptionTimestamp - this.TransmitTimestamp);
            // With T1=0, T2=150, T3=160 and T4=110 this is 150 + (110 - 160) = 100 ms. The cast
            // truncates toward zero, so 12.9 ms becomes 12.
            this.RoundTripDelay = (int)timeSpan.TotalMilliseconds;
        }

        private void SetLocalClockOffset()
        {
            // Standard NTP offset ((T2-T1)+(T3-T4))/2 in ms; for T1=0, T2=150, T3=160, T4=110 it
            // is (150+50)/2 = 100 ms.
            var timeSpan = this.ReceiveTimestamp - this.OriginateTimestamp - (this.ReceptionTimestamp - this.TransmitTimestamp);
            // The halving happens before the truncating cast, so a difference of 201 ms gives an
            // offset of 100 ms.
            this.LocalClockOffset = (int)(timeSpan.TotalMilliseconds / 2.0);
        }

        private void SetDate(byte offset, DateTime date)
        {            
            // DateTime subtraction ignores Kind, so a UTC input is measured directly against this
            // Unspecified epoch.
            var epoch = new DateTime(1900, 1, 1, 0, 0, 0);
            // Dates before 1900 would give a negative span that does not fit an unsigned value.
            var totalMilliseconds = (ulong)(date - epoch).TotalMilliseconds;
            // For example 1500 ms splits into 1 second and a 500 ms remainder, which feeds the
            // fraction below.
            var seconds = totalMilliseconds / 1000UL;
            // Sub-second milliseconds scaled to a 32-bit fraction; 500 ms becomes 2147483648.
            var fraction = totalMilliseconds % 1000UL * 4294967296UL / 1000UL;
            var remaining = seconds;

            // Seconds go big-endian into bytes 0-3 of the field, the fraction into bytes 4-7.
            for (var i = 3; i >= 0; i--)
            {
                // Writes the least significant byte at the highest index first, producing
                // big-endian order.
                this._data[offset + i] = (byte)(remaining % 256UL);
                remaining /= 256UL;
            }

            remaining = fraction;

            // Applies the same byte-by-byte split to the fraction, into the second half of the
            // field.
            var j = 7;
            while (j >= 4)
            {
                this._data[offset + j] = (byte)(remaining % 256UL);
                remaining /= 256UL;
                j--;
            }
        }

        private ulong GetMilliseconds(byte offset)
        {
            // Each step shifts the running value left by one byte, rebuilding the big-endian
            // seconds and fraction that SetDate wrote.
            var seconds = 0UL;
            var fraction = 0UL;
            for (var i = 0; i <= 3; i++)
            {
                seconds = 256UL * seconds + this._data[offset + i];
            }

            for (var j = 4; j <= 7; j++)
            {
                fraction = 256UL * fraction + this._data[offset + j];
            }

            // Inverse of SetDate; a fraction of 2147483648 contributes 500 ms, and precision below
            // a millisecond is dropped.
            return seconds * 1000UL + fraction * 1000UL / 4294967296UL;
        }
    }
}
