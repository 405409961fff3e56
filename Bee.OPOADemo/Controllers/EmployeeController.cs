namespace Bee.OPOADemo.Controllers
{
	using Bee.Data;
	using Bee.Web;
	using Bee.OPOADemo.Models;

	public class EmployeeController : ControllerBase<User>
	{
		protected override DbSession GetDbSession(bool useTransaction)
		{
			// Creates a new "Data" session on every call, passing the caller's transaction flag
			// straight through.
			return new DbSession("Data", useTransaction);
		}
	}
}
