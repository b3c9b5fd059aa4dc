/*
 * Wraps the pong reply segment, type 552, which like the ping carries no data.
 */
using System;

namespace MelbeMex.Transport.GenericProtocol.Pings
{
    public class PongSegment : SegmentLayer
    {
        public PongSegment()
        {
            Version = 1;
            Type = (int) PingSegmentsTypes.Pong;
        }

        public PongSegment(SegmentLayer segment)
        {
            // Throws unless the segment's type is Pong; its version and Data reference are kept.
            if (segment.Type != (int)PingSegmentsTypes.Pong)
            {
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", PingSegmentsTypes.Pong, segment.Type));
            }
            Version = segment.Version;
            Type = (int)PingSegmentsTypes.Pong;
            Data = segment.Data;
        }


        /// <summary>
        /// Discards this object's Data first, so serialisation writes no data bytes.
        /// </summary>
        public override byte[] GetBytes()
        {
            // no data in the pong segment
            Data = null;
            return base.GetBytes();
        }
    }
}
