/*
 * Job states: SignAsync keeps polling on Pending or Signing and stops on any other state.
 */
namespace Pomelo.CodeSign.Requester
{
    public enum SignStatus
    {
        Pending, Signing, Signed, Error
    }
}
