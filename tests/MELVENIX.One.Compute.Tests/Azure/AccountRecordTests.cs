/*
 * Integration tests of the table-backed account, user, role and worker-storage services, run
 * against development storage. Ids carry a Guid so that runs do not collide. Many ids also contain
 * a quote character, so saving, reading and querying are exercised on such keys. Each test saves
 * records, reads them back by key or by a secondary value, then deletes them and checks they are
 * gone.
 */
using MELVENIX.One.Compute.StorageLibrary.Azure.Entities;
using MELVENIX.One.Compute.StorageLibrary.Azure.TableServices;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Azure;

/// <summary>
/// These services use fixed table names, and some members act on the whole table, so their tests
/// stay in this one class (run one after another).
/// </summary>
public class AccountRecordTests
{
    /// <summary>
    /// Development storage points at the local emulator, which must be running for these tests.
    /// </summary>
    private const string Storage = "UseDevelopmentStorage=true";

    [Fact]
    public async Task AccountBalanceAndLimitsAreSavedReadAndDeleted()
    {
        var balances = new AzureStorageAccountCreditBalanceService(Storage);
        var limits = new AzureStorageAccountLimitsService(Storage);
        var account = "acc'" + Guid.NewGuid();
        await balances.SaveAsync(new AccountCreditBalanceEntity(account, 10));
        // A second save for the same account replaces the first: the read below gives 7.5, not 10.
        await balances.SaveAsync(new AccountCreditBalanceEntity(account, 7.5));
        // A negative minimum credit limit is stored as given.
        await limits.SaveAsync(new AccountLimitsEntity(account, -3));

        Assert.Equal((account, 7.5), (balances.GetItem(account).AccountId, (await balances.GetItemAsync(account)).AvailableCredit));
        Assert.Equal((account, -3.0), (limits.GetItem(account).AccountId, (await limits.GetItemAsync(account)).MinimumCreditLimit));
        // An unknown account gives null rather than an exception.
        Assert.Null(balances.GetItem(account + "x"));

        await balances.DeleteAsync(account);
        await limits.DeleteAsync(account);
        // Deleting an account that is already gone must not throw.
        await balances.DeleteAsync(account);
        Assert.Null(await balances.GetItemAsync(account));
        Assert.Null(limits.GetItem(account));
    }

    [Fact]
    public async Task UsersAreFoundByIdAndByAccount()
    {
        var users = new AzureStorageUserService(Storage);
        var account = "acc'" + Guid.NewGuid();
        var (ann, bob) = ("ann-" + Guid.NewGuid(), "bob'" + Guid.NewGuid());
        await users.SaveAsync(new UserEntity(ann, "Ann", account));
        await users.SaveAsync(new UserEntity(bob, "Bob", account));
        // Eve's account id has the test account as a prefix. She must not be returned by
        // GetItems(account), so the account match is exact.
        await users.SaveAsync(new UserEntity("eve-" + Guid.NewGuid(), "Eve", account + "x"));

        Assert.Equal("Ann", users.GetItem(ann).UserName);
        Assert.Equal(account, ((UserEntity)await users.GetItemAsync(bob)).AccountId);
        // GetItems takes an account id here and returns every user saved under it.
        Assert.Equal(["Ann", "Bob"], users.GetItems(account).Select(u => u.UserName).Order());

        await users.DeleteAsync(ann);
        // A repeated delete is a no-op.
        await users.DeleteAsync(ann);
        Assert.Null(users.GetItem(ann));
        Assert.Equal("Bob", users.GetItems(account).Single().UserName);
    }

    [Fact]
    public async Task RolesOfUserIdsWithKeyForbiddenCharacters()
    {
        var roles = new AzureStorageRolesService(Storage);
        var suffix = Guid.NewGuid().ToString();
        // The user id holds backslash, slash, '#' and '?', which table keys may not contain, so
        // the service must map it to a valid key.
        var user = @"dom\ann/x#y?z'" + suffix;
        // Escaping keeps '%' apart too, so this id never shares the first one's partition.
        var lookalike = "dom%5Cann%2Fx%23y%3Fz'" + suffix;
        await roles.SaveAsync(new RoleEntity(user, "admin"));
        // The role name "a/b" also holds a character that keys forbid.
        await roles.SaveAsync(new RoleEntity(user, "a/b"));
        await roles.SaveAsync(new RoleEntity(lookalike, "guest"));

        Assert.Equal(["a/b", "admin"], roles.GetItems(user).Select(r => r.RoleName).Order());
        // Each role is read back with the original, unmapped user id.
        Assert.All(roles.GetItems(user), r => Assert.Equal(user, ((RoleEntity)r).UserId));
        Assert.Equal("guest", roles.GetItems(lookalike).Single().RoleName);

        // DeleteAsync removes all roles of the user. The lookalike's role must survive.
        await roles.DeleteAsync(user);
        Assert.Empty(roles.GetItems(user));
        Assert.Single(roles.GetItems(lookalike));
        await roles.DeleteAsync(lookalike);
    }

    [Fact]
    public async Task WorkerStorageAddsFindsAndDeletesExpiredItems()
    {
        var service = new AzureStorageWorkerStorageService(Storage);
        var job = "job/1#'" + Guid.NewGuid();
        // The past expiry marks items that DeleteExpired must remove; the future one marks items
        // it must keep.
        var (past, future) = (DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddHours(1));
        service.Add(job, @"w?1\a", past);
        await service.AddAsync(job, "w2", future);
        await service.AddAsync(job, "w3", future);

        var item = service.GetItem(job, @"w?1\a");
        Assert.Equal((job, @"w?1\a"), (item.JobId, ((WorkerStorageEntity)item).WorkerId));
        // Allows up to one second of difference between the stored and the original expiry.
        Assert.Equal(future, ((WorkerStorageEntity)await service.GetItemAsync(job, "w2")).Expiry, TimeSpan.FromSeconds(1));

        // Only w?1\a has expired, so it goes and w2 stays.
        service.DeleteExpired();
        Assert.Null(service.GetItem(job, @"w?1\a"));
        Assert.NotNull(service.GetItem(job, "w2"));
        service.Add(job, "w4", past);
        await service.DeleteExpiredAsync();
        Assert.Null(await service.GetItemAsync(job, "w4"));

        service.Delete(job, "w2");
        // w3 is deleted twice, once async and once sync; the second delete must not throw.
        await service.DeleteAsync(job, "w3");
        service.Delete(job, "w3");
        Assert.Null(service.GetItem(job, "w2"));
        Assert.Null(service.GetItem(job, "w3"));

        await service.AddAsync(job, "w5", future);
        // ClearAsync acts on the whole table, not just this job, which is why GetItems() with no
        // job id must come back empty.
        await service.ClearAsync();
        Assert.Empty(service.GetItems());
    }
}
