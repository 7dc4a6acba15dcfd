/*
 * Status record returned for an uploaded binary. The polling in SignAsync reads only its Status
 * property.
 */
using System;

namespace Pomelo.CodeSign.Requester
{
    public class GetBinaryResponse
    {
        public Guid Id { get; set; }
        public BinaryType Type { get; set; }
        public SignStatus Status { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime? FinishedTime { get; set; }
        public string Error { get; set; }
        public string FileName { get; set; }
    }
}
