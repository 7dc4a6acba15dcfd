/*
 * Kind of uploaded payload; the requester's upload always sends Single.
 */
namespace Pomelo.CodeSign.Requester
{
    public enum BinaryType
    {
        Single, Zip
    }
}
