/*
 * Ways an audience can gain access to a SharePoint item.
 */
namespace FenneRia.Integration.Graph.SharePoint;

public enum AudienceGrantKind
{
    AnonymousLink,
    OrganizationLink,
    DirectGroup,
    DirectUser,
    Unknown,
}
