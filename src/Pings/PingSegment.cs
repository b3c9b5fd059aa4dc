/*
 * Wraps the ping segment, type 551 in the 550 ping group of SegmentTypes, which never carries
 * data.
 */
namespace MelbeMex.Transport.GenericProtocol.Pings
{
    using System;

    public class PingSegment : SegmentLayer
    {
        public PingSegment()
        {
            this.Version = 1;
            this.Type = (int)PingSegmentsTypes.Ping;
        }

        public PingSegment(SegmentLayer segment)
        {
            // Only a segment already decoded as a ping converts; its version and Data reference
            // are kept.
            if (segment.Type != (int)PingSegmentsTypes.Ping)
            {
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", PingSegmentsTypes.Ping, segment.Type));
            }
            this.Version = segment.Version;
            this.Type = (int)PingSegmentsTypes.Ping;
            this.Data = segment.Data;
        }

        /// <summary>
        /// Clears Data on this object before base serialisation, so no data bytes are written and
        /// any data copied in by the constructor is lost.
        /// </summary>
        public override byte[] GetBytes()
        {
            // no data in a ping segment
            this.Data = null;
            return base.GetBytes();
        }
    }

    /// <summary>
    /// Types of ping segments
    /// </summary>
    public enum  PingSegmentsTypes
    {
        Ping = 551,
        /// <summary>
        /// Takes the next value, 552.
        /// </summary>
        Pong
    }
}
