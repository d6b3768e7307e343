/*
 * Passes every call straight to a site-group repository and returns its result unchanged. The
 * async member methods run the synchronous versions on the thread pool.
 */
using FenneRia.Common.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.SiteGroups;

public sealed class SiteGroupService : ISiteGroupService
{
    private readonly ISiteGroupRepository _repo;

    public SiteGroupService(ISiteGroupRepository repo)
    {
        _repo = repo;
    }

    public int MaxNameLength => 100;

    public List<SiteGroup> GetAllWithMembers() => _repo.GetAllWithMembers();
    public SiteGroup? GetById(long id) => _repo.GetById(id);

    public long Create(string name) => _repo.Create(name);
    public bool Rename(long id, string newName) => _repo.Rename(id, newName);
    public bool Delete(long id) => _repo.Delete(id);
    public void ReorderGroups(IList<long> orderedIds) => _repo.ReorderGroups(orderedIds);

    public long AddMember(long groupId, string kind, string siteId, string driveId) =>
        _repo.AddMember(groupId, kind, siteId, driveId);

    public bool RemoveMember(long groupId, long memberId) =>
        _repo.RemoveMember(groupId, memberId);

    /// <summary>
    /// Task.Run moves the repository call off the caller's thread. Any exception from it surfaces
    /// when the returned task is awaited.
    /// </summary>
    public Task<long> AddMemberAsync(long groupId, string kind, string siteId, string driveId) =>
        Task.Run(() => AddMember(groupId, kind, siteId, driveId));

    public Task<bool> RemoveMemberAsync(long groupId, long memberId) =>
        Task.Run(() => RemoveMember(groupId, memberId));
}
