/*
 * Holds the support email, its mailto: form and the web site, each chosen once by
 * DeskLanguage.IsEnglish.
 */
namespace Zentario.Desk;

/// <summary>Only official ZentaRio contact paths; never inferred endpoints.</summary>
internal static class DeskContact
{
    internal static string Email { get; } = DeskLanguage.IsEnglish ? "support@desk-vendor.example" : "support-cn@desk-vendor.example";
    internal static string MailUri { get; } = "mailto:" + Email;
    internal static string Site { get; } = DeskLanguage.IsEnglish ? "https://desk-vendor.example/en/" : "https://cn.desk-vendor.example";
}
