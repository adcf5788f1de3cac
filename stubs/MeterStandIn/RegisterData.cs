// Part of the stand-in for the MC603 heat meter, a device we don't have, answering KMP requests over a serial link.
// One register of meter.json. Value and DailyChange are the wire mantissa (scaled by the signExponent's exponent);
// the value on day D is Value + DailyChange * (D - BaseDay), BaseDay being the stand-in clock's day at start.
using System.Text.Json.Serialization;

namespace MeterStandIn
{
    public class RegisterData
    {
        public ushort Id { get; set; }
        public byte Unit { get; set; }
        public byte Length { get; set; }
        public byte SignExponent { get; set; }
        public long Value { get; set; }
        public long DailyChange { get; set; }

        [JsonIgnore]
        public long BaseDay { get; set; }
    }
}
