/*
 * JSON body for uploading a binary: file name, raw bytes, type, and the initial status and
 * creation time that SignAsync fills in.
 */
using System;

namespace Pomelo.CodeSign.Requester
{
    public class PostBinaryRequest
    {
        public BinaryType Type { get; set; }
        public SignStatus Status { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime? FinishedTime { get; set; }
        public string Error { get; set; }
        public string FileName { get; set; }
        public byte[] Blob { get; set; }
    }
}
