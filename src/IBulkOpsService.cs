using Microsoft.EntityFrameworkCore;

namespace Solrabex.EFCore.BulkExtensions;

/// <summary>
/// Contract for bulk operations against a caller-supplied context; the contravariant TDbContext
/// lets a service built for a base context type be used where one for a derived context is
/// expected. Each method takes the context per call rather than holding one, so the caller owns its
/// lifetime and transaction. A null config leaves settings to the implementation, and every
/// operation honours the cancellation token. BulkReadAsync fills the passed list from the
/// database rather than returning new ones, which is why it returns a bare Task.
/// BulkInsertOrUpdateOrDeleteAsync treats the given set as the full desired state, so rows absent
/// from it may be deleted; an empty set can therefore remove everything in scope.
/// BulkSaveChangesAsync only sees entities the context already tracks with a set state.
/// </summary>
public interface IBulkOpsService<in TDbContext> where TDbContext : DbContext
{
    /// <summary>
    /// 数组批量创建
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entities"></param>
    /// <param name="config"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task BulkInsertAsync<T>(TDbContext context, IEnumerable<T> entities, BulkOpsConfig? config = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 数组批量更新
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entities"></param>
    /// <param name="config"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task BulkUpdateAsync<T>(TDbContext context, IEnumerable<T> entities, BulkOpsConfig? config = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 数组批量删除
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entities"></param>
    /// <param name="config"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task BulkDeleteAsync<T>(TDbContext context, IEnumerable<T> entities, BulkOpsConfig? config = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 数组批量插入或更新
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entities"></param>
    /// <param name="config"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task BulkInsertOrUpdateAsync<T>(TDbContext context, IEnumerable<T> entities, BulkOpsConfig? config = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 数组批量插入或更新或删除
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entities"></param>
    /// <param name="config"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task BulkInsertOrUpdateOrDeleteAsync<T>(TDbContext context, IEnumerable<T> entities, BulkOpsConfig? config = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 数据库批量读取实体，替代10000+实体的In查询
    /// </summary>
    /// <param name="context"></param>
    /// <param name="entities"></param>
    /// <param name="config"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task BulkReadAsync<T>(TDbContext context, IList<T> entities, BulkOpsConfig? config = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// 批量保存数据库框架内修改的实体（已经修改了的属性，必须先赋值给context.Attach(obj).State，再调用此方法）
    /// </summary>
    /// <param name="context"></param>
    /// <param name="config"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task BulkSaveChangesAsync(TDbContext context, BulkOpsConfig? config = null, CancellationToken cancellationToken = default);
}
