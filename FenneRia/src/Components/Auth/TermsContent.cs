/*
 * Supplies the Terms of Use as fixed data for display: a title, a version and an effective date as
 * constants, plus an ordered list of heading and body pairs. A screen can show the header values
 * and then walk the section list from first to last to render the full text. Nothing here is
 * computed or read from outside; every value is set at compile time or when the class is first
 * used. The section list is built once from an array literal and exposed as IReadOnlyList, so
 * callers get a count and indexed access but no add or remove methods.
 */
using System;
using System.Collections.Generic;

namespace FenneRia.Components.Auth;

/// <summary>
/// Terms of Use text, with its version and effective date.
/// </summary>
public static class TermsContent
{
    /// <summary>Current terms version.</summary>
    public const string Version = "1.0";

    /// <summary>
    /// Shown above the sections as the document heading. Because it is a const, its value is copied
    /// into any calling assembly at compile time, so changing the text means rebuilding those
    /// callers as well, or they keep showing the old title.
    /// </summary>
    public const string Title = "Terms of Use";
    /// <summary>
    /// Kept as free-form display text rather than a DateTime, so no code here can parse, sort or
    /// compare it; Version is the only other value that marks which revision of the terms is shown.
    /// Like Title, it is a const and is copied into callers at compile time.
    /// </summary>
    public const string EffectiveDate = "April 2026";

    /// <summary>
    /// Section heading + body, in display order.
    /// </summary>
    public static readonly IReadOnlyList<(string Heading, string Body)> Sections = new[]
    {
        ("Acceptance of Terms",
            "By accessing or using FenneRia (\"the Software\"), you agree to be bound by these Terms of Use. " +
            "If you do not agree, you may not use the Software. These terms constitute a legally binding agreement " +
            "between you (\"User\") and Mimetix LLC (\"Company\")."),

        ("License Grant",
            "Subject to these Terms, the Company grants you a limited, non-exclusive, non-transferable, revocable " +
            "license to use the Software for its intended purpose: analyzing, reporting on, and managing SharePoint " +
            "Online content quality. You may not reverse-engineer, decompile, or create derivative works from the Software."),

        ("Data Access & Processing",
            "The Software accesses your Microsoft 365 tenant data through the Microsoft Graph API using credentials " +
            "you provide. The Software processes file metadata (names, sizes, modification dates, hashes) locally on " +
            "your device. No tenant data is transmitted to Mimetix servers. All cached data is stored in a local SQLite " +
            "database on your machine and can be cleared at any time through the application settings."),

        ("Authentication & Credentials",
            "When using Service Account authentication, credentials are stored in your operating system's secure " +
            "credential store (macOS Keychain or Windows Credential Manager). Interactive authentication uses Microsoft's " +
            "standard OAuth 2.0 flow and tokens are managed by the Microsoft Authentication Library (MSAL). The Company " +
            "does not have access to your credentials or authentication tokens."),

        ("Privacy",
            "The Software collects minimal telemetry for license validation and update checking. No file content, file " +
            "names, user identities, or tenant-specific information is transmitted externally. License activation " +
            "communicates only the license key and a device identifier. For full details, refer to the Mimetix Privacy " +
            "Policy at https://mimetix.com/privacy."),

        ("Disclaimer of Warranties",
            "The Software is provided \"as is\" without warranty of any kind, express or implied, including but not " +
            "limited to the warranties of merchantability, fitness for a particular purpose, and non-infringement. The " +
            "Company does not warrant that the Software will be uninterrupted, error-free, or that defects will be " +
            "corrected. Readiness scores, storage estimates, and cleanup recommendations are approximations based on " +
            "available metadata and should be validated before taking action."),

        ("Limitation of Liability",
            "In no event shall the Company be liable for any indirect, incidental, special, consequential, or punitive " +
            "damages, including but not limited to loss of data, loss of profits, or business interruption, arising out " +
            "of or in connection with the use of the Software. The Company's total liability shall not exceed the amount " +
            "paid by you for the Software in the twelve months preceding the claim."),

        ("Changes to Terms",
            "The Company reserves the right to modify these Terms at any time. Updated terms will be presented within " +
            "the Software upon the next launch following an update. Continued use after acceptance of updated terms " +
            "constitutes agreement to the modified Terms."),

        ("Termination",
            "The Company may terminate or suspend your access to the Software at any time, with or without cause, with " +
            "or without notice. Upon termination, your license to use the Software is immediately revoked. All provisions " +
            "that by their nature should survive termination shall survive, including ownership provisions, warranty " +
            "disclaimers, and limitations of liability."),

        ("Governing Law",
            "These Terms shall be governed by and construed in accordance with the laws of the State of Florida, United " +
            "States, without regard to conflict of law principles. Any disputes arising under these Terms shall be subject " +
            "to the exclusive jurisdiction of the courts located in the State of Florida."),
    };
}
