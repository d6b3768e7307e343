/*
 * Cost-analysis enumerations for scope, opportunity kind, lifecycle status and reliability. None
 * carry a JSON converter, so members are numbered from zero in declaration order.
 */
using System.ComponentModel.DataAnnotations;

namespace FenneRia.Common.Models.Cost;

public enum CostScopeType { Tenant, Site, Library }
public enum CostOpportunityType
{
    UnassignedPaidSeats, RecycleBinBloat, DuplicateCopies, DormantAssignedLicenses,
    VersionHistoryBloat, DeadStaleContent, AbandonedSites, LicenseRightSizing, OverLicensing
}
public enum CostOpportunityStatus { Ready, Review, Gated, Deferred, Completed, Ignored }
public enum CostReliabilityLevel { Low, Medium, High, VeryHigh }
