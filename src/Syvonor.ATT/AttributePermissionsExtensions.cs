/*
 * Extension predicates that fold AttributePermissions flags into broader groups: any read flag,
 * any write flag, and any encrypt, authen or authorize flag in either direction. HasFlag needs all
 * bits of the tested flag, and the groups overlap, so ReadEncrypt | Write makes ReadMask,
 * WriteMask and EncryptMask all true.
 */
namespace Syvonor.ATT
{
    public static class AttributePermissionsExtensions
    {
        public static bool ReadMask(this AttributePermissions perm)
        {
            return perm.HasFlag(AttributePermissions.Read) ||
                   perm.HasFlag(AttributePermissions.ReadEncrypt) ||
                   perm.HasFlag(AttributePermissions.ReadAuthen) ||
                   perm.HasFlag(AttributePermissions.ReadAuthorize);
        }
        public static bool WriteMask(this AttributePermissions perm)
        {
            return perm.HasFlag(AttributePermissions.Write) ||
                   perm.HasFlag(AttributePermissions.WriteEncrypt) ||
                   perm.HasFlag(AttributePermissions.WriteAuthen) ||
                   perm.HasFlag(AttributePermissions.WriteAuthorize);
        }
        public static bool EncryptMask(this AttributePermissions perm)
        {
            // Direction is ignored: ReadEncrypt alone or WriteEncrypt alone gives true.
            return perm.HasFlag(AttributePermissions.ReadEncrypt) ||
                   perm.HasFlag(AttributePermissions.WriteEncrypt);
        }
        public static bool AuthenMask(this AttributePermissions perm)
        {
            return perm.HasFlag(AttributePermissions.ReadAuthen) ||
                   perm.HasFlag(AttributePermissions.WriteAuthen);
        }
        public static bool AuthorizeMask(this AttributePermissions perm)
        {
            return perm.HasFlag(AttributePermissions.ReadAuthorize) ||
                   perm.HasFlag(AttributePermissions.WriteAuthorize);
        }
    }
}
