/*
 * Whether a user is currently connected.
 */
namespace BackGammon.Backend.Shared.Model
{
    public class UserRuntimeStateInfo
    {
        public bool IsConnected { get; set; }
    }
}
