/*
 * Decides from a directory's access control list whether a broad group (Everyone, Users,
 * Authenticated Users, Anonymous) can write to it. IsBroadlyWritable reads both explicit and
 * inherited rules with identities as SIDs and passes them to the rule check. That check keeps only
 * broad-group rules and tests three scopes separately: the directory itself, inheriting files and
 * inheriting subfolders. Within a scope, generic rights are expanded to specific rights before the
 * Allow and Deny masks are combined per SID.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ObnoTra.Services;

/// <summary>
/// Bir dizinin geniş gruplarca (Everyone, Users, Authenticated Users, Anonymous)
/// yazılabilir olup olmadığını ACL'den sınar.
/// </summary>
public static class DirSecurity
{
    private static readonly SecurityIdentifier Everyone =
        new(WellKnownSidType.WorldSid, null);

    // Yazma hakkı varsa dizini paylaşılan sayan geniş gruplar.
    private static readonly SecurityIdentifier[] Broad = {
        Everyone,
        new(WellKnownSidType.BuiltinUsersSid, null),
        new(WellKnownSidType.AuthenticatedUserSid, null),
        new(WellKnownSidType.AnonymousSid, null),
    };

    // Yazma sayılan haklar; WriteMask Generic* bitlerini de kapsar, RealWriteMask
    // MapGeneric sonrası etkin hakla karşılaştırılır.
    private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    private const FileSystemRights WriteMask =
        FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.WriteAttributes | FileSystemRights.Write | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
        | GenericWrite | GenericAll;
    /// <summary>
    /// WriteMask tests raw rule rights, so it includes the generic bits; RealWriteMask is applied
    /// after MapGeneric has removed them, and it leaves out the composite Write flag, whose bits it
    /// already lists one by one.
    /// </summary>
    private const FileSystemRights RealWriteMask =
        FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// A raw right counts as a write if any specific write bit, GenericWrite or GenericAll is set.
    /// </summary>
    internal static bool IsWriteRight(FileSystemRights r) => (r & WriteMask) != 0;

    private static FileSystemRights MapGeneric(FileSystemRights r)
    {
        var m = r;
        // Generic bits are expanded so they can be subtracted from and compared with specific
        // masks; example: a rule holding only GenericWrite becomes CreateFiles, CreateDirectories,
        // AppendData, WriteExtendedAttributes, WriteAttributes, ReadPermissions and Synchronize,
        // which meets RealWriteMask.
        if ((r & GenericAll) != 0) m |= FileSystemRights.FullControl;
        if ((r & GenericWrite) != 0)
            m |= FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories | FileSystemRights.AppendData
                 | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes
                 | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
        return m & ~(GenericAll | GenericWrite);
    }

    /// <summary>Dizine geniş gruplardan biri yazabiliyor mu? Windows dışında, dizin yoksa
    /// ya da ACL okunamazsa false.</summary>
    public static bool IsBroadlyWritable(string dir)
    {
        try
        {
            // A non-Windows system, a missing directory and any exception while reading the ACL
            // all give false.
            if (!OperatingSystem.IsWindows() || !Directory.Exists(dir)) return false;
            var acl = new DirectoryInfo(dir).GetAccessControl(AccessControlSections.Access);
            var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .Cast<FileSystemAccessRule>();
            return IsBroadlyWritableByRules(rules);
        }
        catch { return false; } // sınanamayan dizin: false
    }

    /// <summary>
    /// Saf kural değerlendirmesi: yalnız geniş grupların kuralları alınır; önce dizinin kendisine
    /// uygulanan kurallar, sonra dosyalara (ObjectInherit) ve alt klasörlere (ContainerInherit)
    /// miras geçen kurallar ayrı ayrı sınanır. Herhangi bir kapsam yazılabilirse true.
    /// </summary>
    internal static bool IsBroadlyWritableByRules(IEnumerable<FileSystemAccessRule> rules)
    {
        var relevant = rules.Where(r => {
            if (r.IdentityReference is not SecurityIdentifier sid) return false;
            foreach (var b in Broad) if (b.Equals(sid)) return true;
            return false;
        }).ToList();

        // Rules without InheritOnly apply to the directory itself; a rule carrying ObjectInherit
        // or ContainerInherit also counts for those children when it applies to the directory too.
        if (ScopeWritable(relevant.Where(r => (r.PropagationFlags & PropagationFlags.InheritOnly) == 0))) return true;
        if (ScopeWritable(relevant.Where(r => (r.InheritanceFlags & InheritanceFlags.ObjectInherit) != 0))) return true;
        return ScopeWritable(relevant.Where(r => (r.InheritanceFlags & InheritanceFlags.ContainerInherit) != 0));
    }

    /// <summary>Tek bir kapsamın Allow ve Deny haklarını kimliğe göre toplar; bir kimliğin
    /// Allow'undan kendi ve Everyone Deny'ı düşüldükten sonra yazma hakkı kalıyorsa true.</summary>
    private static bool ScopeWritable(IEnumerable<FileSystemAccessRule> scope)
    {
        var allow = new Dictionary<SecurityIdentifier, FileSystemRights>();
        var deny = new Dictionary<SecurityIdentifier, FileSystemRights>();
        foreach (var r in scope)
        {
            var id = (SecurityIdentifier)r.IdentityReference;
            var m = MapGeneric(r.FileSystemRights);
            var dict = r.AccessControlType == AccessControlType.Allow ? allow : deny;
            // Several rules for the same SID and type merge by OR, so two partial Allow rules
            // count as their union.
            dict[id] = (dict.GetValueOrDefault(id)) | m;
        }
        var everyoneDeny = deny.GetValueOrDefault(Everyone);
        foreach (var (id, rawAllow) in allow)
        {
            // Etkin hak: Allow ∖ (kimliğin kendi Deny'ı + Everyone Deny'ı).
            var effective = rawAllow & ~(deny.GetValueOrDefault(id) | everyoneDeny);
            // Example: Users Allow Modify with Everyone Deny Write still leaves Delete, which is
            // in RealWriteMask, so the result is true; a Deny on one broad group never reduces
            // another group's Allow unless that group is Everyone.
            if ((effective & RealWriteMask) != 0) return true;
        }
        return false;
    }
}
