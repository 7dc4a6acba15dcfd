/*
 * Upload reply carrying the ID used for polling and download.
 */
using System;

namespace Pomelo.CodeSign.Requester
{
    public class PostBinaryResponse
    {
        public Guid Id { get; set; }
    }
}
