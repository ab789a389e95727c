/*
 * Name strings for the server's model-update and queue endpoints, kept in one place so every user
 * spells them the same way.
 */
namespace Agilent.ACE2.Shared.Utilities
{
    public sealed class ServerConstants
    {
        public const string Server_ModelUpdate = "ModelUpdate";
        public const string Server_RefreshQueue = "RefreshQueue";
        public const string Server_VerifyQueue = "VerifyQueue";
        public const string Server_KingfisherQueue = "KingfisherInternalQueue";
        public const string Server_KingfisherExternalQueue = "KingfisherPublicApi";
    }
}
