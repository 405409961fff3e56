/*
 * Plain record mapped by name: DbSession.Query sets each property from the column of the same name
 * (any casing), ControllerBase.Save writes every property back as a column, and an action
 * parameter of this type is filled from request values.
 */
using System;

namespace Bee.OPOADemo.Models
{
    /// <summary>
    /// An employee record, one row of the table User.
    /// </summary>
    public class User
    {
        /// <summary>
        /// 0 makes ControllerBase.Save insert a new row; any other value updates the row with that
        /// Id.
        /// </summary>
        public int Id { get; set; }
        public string UserName { get; set; }
        public int DepartmentId { get; set; }
        public int Sex { get; set; }
        public DateTime Birthday { get; set; }
        public string Nation { get; set; }
        public int PartyId { get; set; }
        public int EducationId { get; set; }
        public string Jiguan { get; set; }
        public int MarryId { get; set; }
        public int HealthId { get; set; }
        public string ShenFenId { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Abode { get; set; }
        public string Remark { get; set; }
        public int UserId { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
