/*
 * Gives callers predicate-based queries for any entity type without holding a typed repository.
 * Each call builds a fresh Repository<T> using the DAO type from DBContext.CONSTS and forwards the
 * predicate to it.
 */
namespace Bee.Db.GenericRepository
{
    using System;
    using System.Collections.Generic;
    using Bee.Db.GenericRepository.QueryInfo;

    public class GenericRepository
    {
        /// <summary>
        ///   利用Linq表达式查询
        /// </summary>
        /// <typeparam name="T">T为运行时指定的实体类型</typeparam>
        /// <param name="predicate">用于指定查询条件的表达式</param>
        /// <returns>表示符合条件的实体集合</returns>
        public IEnumerable<T> FindAll<T>(Func<T, bool> predicate) where T : new()
        {
            // A new repository is created on every call, so nothing is kept between queries.
            var rep = new Repository<T>(DBContext.CONSTS.DAO_TYPE);
            return rep.FindAll(predicate);
        }

        /// <summary>
        ///   利用Linq表达式查询
        /// </summary>
        /// <typeparam name="T">T为运行时指定的实体类型</typeparam>
        /// <param name="predicate">用于指定查询条件的表达式</param>
        /// <returns>表示符合条件的实体集合</returns>
        public T FindFirst<T>(Func<T, bool> predicate) where T : new() {
            var rep = new Repository<T>(DBContext.CONSTS.DAO_TYPE);
            return rep.FindFirst(predicate);
        }
    }
}
