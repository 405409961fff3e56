using System.Collections.Generic;
using System.Linq;
using Bee.Data;
using Bee.Util;

namespace Bee.Web
{
    /// <summary>
    /// Keeps the records of the model T in the table named after T, keyed by its Id.
    /// </summary>
    public abstract class ControllerBase<T> : BeeControllerBase where T : new()
    {
        protected abstract DbSession GetDbSession(bool useTransaction);

        /// <summary>
        /// The page with the rows whose columns equal the non-empty values that name T's properties.
        /// </summary>
        public PageResult Index(BeeDataAdapter dataAdapter) => new PageResult("Index", this.Query(dataAdapter));

        /// <summary>
        /// The same rows as Index, rendered as the list alone.
        /// </summary>
        public PageResult List(BeeDataAdapter dataAdapter) => new PageResult("List", this.Query(dataAdapter));

        /// <summary>
        /// A form with the fields of the row with that id; an empty form when there is none.
        /// </summary>
        public PageResult Show(int id)
        {
            using (DbSession session = this.GetDbSession(false))
                return new PageResult("Show", session.Query<T>(typeof(T).Name, new BeeDataAdapter { ["Id"] = id }).FirstOrDefault() ?? new T());
        }

        /// <summary>
        /// Id 0 inserts a row; any other Id updates that row.
        /// </summary>
        public void Save(T obj)
        {
            BeeDataAdapter data = new BeeDataAdapter();
            foreach (var property in typeof(T).GetProperties())
                data[property.Name] = property.GetValue(obj);
            int id = (int)data["Id"];
            data.Remove("Id");
            using (DbSession session = this.GetDbSession(true))
            {
                if (id == 0)
                    session.Insert(typeof(T).Name, data);
                else
                    session.Update(typeof(T).Name, data, new BeeDataAdapter { ["Id"] = id });
                session.Commit();
            }
        }

        public void Delete(int id)
        {
            using (DbSession session = this.GetDbSession(true))
            {
                session.Delete(typeof(T).Name, new BeeDataAdapter { ["Id"] = id });
                session.Commit();
            }
        }

        private List<T> Query(BeeDataAdapter dataAdapter)
        {
            BeeDataAdapter where = new BeeDataAdapter();
            foreach (var property in typeof(T).GetProperties())
            {
                if (dataAdapter.TryGetValue(property.Name, out object value) && !string.IsNullOrEmpty(value?.ToString()))
                    where[property.Name] = ConvertUtil.Convert(value, property.PropertyType);
            }
            using (DbSession session = this.GetDbSession(false))
                return session.Query<T>(typeof(T).Name, where);
        }
    }
}
