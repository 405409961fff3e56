/*
 * Proxy classes give the framework access by name to the members of two model types and three
 * controller types, using string switches over fixed member lists. Each proxy derives from
 * EntityProxy for its target type and overrides four members: CreateInstance builds a target with
 * its parameterless constructor, GetPropertyValue and SetPropertyValue read and write properties
 * named by a string, and Invoke calls a method. Reads match property names exactly, while writes
 * lowercase the name first and ignore null or DBNull values. Invoke asks ReflectionUtil.FindMethod
 * for a signature string and an argument dictionary, then dispatches on that exact signature text.
 */
using System; using System.IO; using System.Data; using System.Collections; using System.Reflection; using System.Collections.Generic; using Bee; using Bee.Db; using Bee.Web; using Bee.Core; using Bee.BeeExpression; using Bee.Resources; using Bee.Util; using Bee.SPI.Java; using Bee.Workflow; using System.Text; using Bee.Soap; using Bee.CacheManager; using Bee.Json; using Bee.Wap; using Bee.MessageQueue; using Bee.Log; using Bee.Models; using System.Web.UI; using System.Security.Cryptography.X509Certificates; using Bee.OPOADemo.Models; using Bee.OPOADemo.Controllers; using Bee.Security.Controllers;
namespace BeeCoreEntityProxy
{
	 /// <summary>
	 /// Covers the six AuthGroup properties; a property added to AuthGroup has to be added to both
	 /// switches below before the framework can read or write it.
	 /// </summary>
	 public class AuthGroupProxy : EntityProxy<AuthGroup>
	{
		public override object GetPropertyValue(object obj, string propName)
		{		
			AuthGroup __instance = (AuthGroup)obj;
			// The match is case-sensitive, so "parentid" falls through and returns null. An
			// unknown name and a Name that really is null give the same result; value-type
			// properties come back boxed.
			switch ( propName )
			{
				case "Id" :
					return __instance.Id;
				case "ParentId" :
					return __instance.ParentId;
				case "GroupType" :
					return __instance.GroupType;
				case "Name" :
					return __instance.Name;
				case "DelFlag" :
					return __instance.DelFlag;
				case "CreateTime" :
					return __instance.CreateTime;			
			}
			return null;			
		}
		
		public override void SetPropertyValue(object obj, string propName, object val)
		{
			AuthGroup __instance = (AuthGroup)obj;
			// Lowercasing makes writes case-insensitive: "ParentId", "PARENTID" and "parentid" all
			// reach the "parentid" case. This is looser than GetPropertyValue, which needs the
			// exact casing.
			propName = propName.ToLower();
			// A null or DBNull value leaves the property as it was, so a null database column
			// cannot clear Name or reset CreateTime. The check also keeps null away from the int,
			// bool and DateTime casts below.
			if ( val == null || val == DBNull.Value ) return;
			switch ( propName )
			{
				case "id" :
					// ConvertUtil.Convert turns the incoming value into the target type. The
					// unboxing cast to int then succeeds only if Convert returns a boxed int, so a
					// boxed long that is passed through unchanged would throw here.
					__instance.Id = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "parentid" :
					__instance.ParentId = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "grouptype" :
					__instance.GroupType = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "name" :
					__instance.Name = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "delflag" :
					__instance.DelFlag = (bool)ConvertUtil.Convert(val, typeof(bool));
					break;
				case "createtime" :
					__instance.CreateTime = (DateTime)ConvertUtil.Convert(val, typeof(DateTime));
					break;
			}		
		}

		public override object Invoke(object obj, string methodName, BeeDataAdapter dataAdapter)
		{
			AuthGroup __instance = (AuthGroup)obj;
			// FindMethod is called even though AuthGroup has no dispatch cases, so a lookup
			// failure inside it surfaces here rather than as a null result.
			ReflectionUtil.MethodInfo mInfo = ReflectionUtil.FindMethod(typeof(AuthGroup), methodName, dataAdapter);
			string signature = mInfo.Signature;
			BeeDataAdapter _dict = mInfo.Dictionary;
						
			return null;
		}
		
		public override object CreateInstance()
		{
			return new AuthGroup();
		}		
	}

	 /// <summary>
	 /// Exposes ControllerName for reading and dispatches fifteen controller actions by signature.
	 /// </summary>
	 public class AuthMainControllerProxy : EntityProxy<AuthMainController>
	{
		public override object GetPropertyValue(object obj, string propName)
		{		
			AuthMainController __instance = (AuthMainController)obj;
			switch ( propName )
			{
				case "ControllerName" :
					return __instance.ControllerName;			
			}
			return null;			
		}
		
		public override void SetPropertyValue(object obj, string propName, object val)
		{
			AuthMainController __instance = (AuthMainController)obj;
			propName = propName.ToLower();
			if ( val == null || val == DBNull.Value ) return;
			switch ( propName )
			{
			}		
		}

		public override object Invoke(object obj, string methodName, BeeDataAdapter dataAdapter)
		{
			AuthMainController __instance = (AuthMainController)obj;
			// The returned Signature reads "ReturnType Name(ParamTypes)" and Dictionary holds the
			// arguments keyed by parameter name. Each case label and key below must match that
			// text exactly, so renaming a parameter or changing its type needs both to be updated.
			ReflectionUtil.MethodInfo mInfo = ReflectionUtil.FindMethod(typeof(AuthMainController), methodName, dataAdapter);
			string signature = mInfo.Signature;
			BeeDataAdapter _dict = mInfo.Dictionary;		
			switch ( signature )
			{
				// Login has two overloads that differ only in parameters, and the full signature
				// tells them apart. Whichever one FindMethod picks for the request decides which
				// case runs.
				case "Bee.Web.ActionResult Login(System.String, System.String)" :
					// Both arguments are read from the dictionary by parameter name. A missing key
					// is handed to ConvertUtil as whatever the adapter's indexer returns.
					return __instance.Login((string)ConvertUtil.Convert(_dict["username"], typeof(string)), (string)ConvertUtil.Convert(_dict["password"], typeof(string)));
				case "Bee.Web.PageResult GetCode(System.String, System.String)" :
					return __instance.GetCode((string)ConvertUtil.Convert(_dict["connString"], typeof(string)), (string)ConvertUtil.Convert(_dict["dbObject"], typeof(string)));
				// Void actions run and then return null, so a caller cannot tell a completed
				// SaveConfig from a signature that matched no case.
				case "Void SaveConfig(System.String, System.String)" :
					__instance.SaveConfig((string)ConvertUtil.Convert(_dict["name"], typeof(string)), (string)ConvertUtil.Convert(_dict["value"], typeof(string)));
					return null;
				case "Bee.Web.PageResult GetDbSchema(System.String)" :
					return __instance.GetDbSchema((string)ConvertUtil.Convert(_dict["connString"], typeof(string)));
				case "Bee.Web.ActionResult ChangeUserInfo(Bee.BeeDataAdapter)" :
					// A BeeDataAdapter parameter is taken from the "dataAdapter" key and converted
					// to the same type, so the action receives the adapter that FindMethod built.
					return __instance.ChangeUserInfo((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
				case "Bee.Web.ActionResult ChangePassword(Bee.BeeDataAdapter)" :
					return __instance.ChangePassword((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
				case "Bee.Web.StreamResult ValidImage()" :
					return __instance.ValidImage();
				case "Bee.Web.PageResult SystemConfig()" :
					return __instance.SystemConfig();
				case "Bee.Web.StreamResult SiteShortCut()" :
					return __instance.SiteShortCut();
				case "Boolean HeartBeat()" :
					return __instance.HeartBeat();
				case "Bee.Web.ActionResult Login()" :
					return __instance.Login();
				case "Bee.Web.ActionResult Index()" :
					return __instance.Index();
				case "Bee.Web.ActionResult Logout()" :
					return __instance.Logout();
				case "Bee.Web.PageResult TableToCode()" :
					return __instance.TableToCode();
				case "Bee.Web.ActionResult Cache()" :
					return __instance.Cache();
			}
			// A signature with no case gives null instead of an exception.
			return null;
		}
		
		public override object CreateInstance()
		{
			// Each call returns a new controller, so no controller state carries over between
			// calls made through this proxy.
			return new AuthMainController();
		}		
	}

	 /// <summary>
	 /// The controller and model types are written with full names here and below.
	 /// </summary>
	 public class EmployeeControllerProxy : EntityProxy<Bee.OPOADemo.Controllers.EmployeeController>
	{
		public override object GetPropertyValue(object obj, string propName)
		{		
			Bee.OPOADemo.Controllers.EmployeeController __instance = (Bee.OPOADemo.Controllers.EmployeeController)obj;
			switch ( propName )
			{
				case "ControllerName" :
					return __instance.ControllerName;			
			}
			return null;			
		}
		
		public override void SetPropertyValue(object obj, string propName, object val)
		{
			Bee.OPOADemo.Controllers.EmployeeController __instance = (Bee.OPOADemo.Controllers.EmployeeController)obj;
			propName = propName.ToLower();
			if ( val == null || val == DBNull.Value ) return;
			switch ( propName )
			{
			}		
		}

		public override object Invoke(object obj, string methodName, BeeDataAdapter dataAdapter)
		{
			Bee.OPOADemo.Controllers.EmployeeController __instance = (Bee.OPOADemo.Controllers.EmployeeController)obj;
			ReflectionUtil.MethodInfo mInfo = ReflectionUtil.FindMethod(typeof(Bee.OPOADemo.Controllers.EmployeeController), methodName, dataAdapter);
			string signature = mInfo.Signature;
			BeeDataAdapter _dict = mInfo.Dictionary;		
			switch ( signature )
			{
				// Show, Delete and Save take their key from the "id" or "obj" entries. For
				// example, an "id" of "7" reaches Show as 7 only if ConvertUtil turns the string
				// into a boxed int.
				case "Bee.Web.PageResult Show(Int32)" :
					return __instance.Show((int)ConvertUtil.Convert(_dict["id"], typeof(int)));
				case "Bee.Web.PageResult List(Bee.BeeDataAdapter)" :
					return __instance.List((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
				case "Void Delete(Int32)" :
					__instance.Delete((int)ConvertUtil.Convert(_dict["id"], typeof(int)));
					return null;
				case "Bee.Web.PageResult Index(Bee.BeeDataAdapter)" :
					return __instance.Index((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
				case "Void Save(Bee.OPOADemo.Models.User)" :
					// The User argument is read from the "obj" key and converted to User. How a
					// request becomes a User depends on ConvertUtil and FindMethod, not on this
					// proxy.
					__instance.Save((Bee.OPOADemo.Models.User)ConvertUtil.Convert(_dict["obj"], typeof(Bee.OPOADemo.Models.User)));
					return null;
			}
			return null;
		}
		
		public override object CreateInstance()
		{
			return new Bee.OPOADemo.Controllers.EmployeeController();
		}		
	}

	 /// <summary>
	 /// Covers the nineteen User properties; reads and writes use the same set of names.
	 /// </summary>
	 public class UserProxy : EntityProxy<User>
	{
		public override object GetPropertyValue(object obj, string propName)
		{		
			User __instance = (User)obj;
			switch ( propName )
			{
				case "Id" :
					return __instance.Id;
				case "UserName" :
					return __instance.UserName;
				case "DepartmentId" :
					return __instance.DepartmentId;
				case "Sex" :
					return __instance.Sex;
				case "Birthday" :
					return __instance.Birthday;
				case "Nation" :
					return __instance.Nation;
				case "PartyId" :
					return __instance.PartyId;
				case "EducationId" :
					return __instance.EducationId;
				case "Jiguan" :
					return __instance.Jiguan;
				case "MarryId" :
					return __instance.MarryId;
				case "HealthId" :
					return __instance.HealthId;
				case "ShenFenId" :
					return __instance.ShenFenId;
				case "Phone" :
					return __instance.Phone;
				case "Address" :
					return __instance.Address;
				case "Abode" :
					return __instance.Abode;
				case "Remark" :
					return __instance.Remark;
				case "UserId" :
					return __instance.UserId;
				case "CreateTime" :
					return __instance.CreateTime;
				case "UpdateTime" :
					return __instance.UpdateTime;			
			}
			// Returned for any name outside the list, including names in a different case.
			return null;			
		}
		
		public override void SetPropertyValue(object obj, string propName, object val)
		{
			User __instance = (User)obj;
			propName = propName.ToLower();
			// A null column leaves a property at its current value, for example Birthday stays at
			// default(DateTime) on a new User.
			if ( val == null || val == DBNull.Value ) return;
			switch ( propName )
			{
				case "id" :
					__instance.Id = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "username" :
					__instance.UserName = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "departmentid" :
					__instance.DepartmentId = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "sex" :
					__instance.Sex = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "birthday" :
					__instance.Birthday = (DateTime)ConvertUtil.Convert(val, typeof(DateTime));
					break;
				case "nation" :
					__instance.Nation = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "partyid" :
					__instance.PartyId = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "educationid" :
					__instance.EducationId = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "jiguan" :
					__instance.Jiguan = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "marryid" :
					__instance.MarryId = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "healthid" :
					__instance.HealthId = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "shenfenid" :
					// ShenFenId is converted to string, unlike the int-typed Id properties around
					// it, so a numeric source value is turned into text.
					__instance.ShenFenId = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "phone" :
					__instance.Phone = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "address" :
					__instance.Address = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "abode" :
					__instance.Abode = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "remark" :
					__instance.Remark = (string)ConvertUtil.Convert(val, typeof(string));
					break;
				case "userid" :
					// UserId and Id are separate properties, each with its own column name.
					__instance.UserId = (int)ConvertUtil.Convert(val, typeof(int));
					break;
				case "createtime" :
					__instance.CreateTime = (DateTime)ConvertUtil.Convert(val, typeof(DateTime));
					break;
				case "updatetime" :
					__instance.UpdateTime = (DateTime)ConvertUtil.Convert(val, typeof(DateTime));
					break;
			}		
		}

		public override object Invoke(object obj, string methodName, BeeDataAdapter dataAdapter)
		{
			User __instance = (User)obj;
			ReflectionUtil.MethodInfo mInfo = ReflectionUtil.FindMethod(typeof(User), methodName, dataAdapter);
			string signature = mInfo.Signature;
			BeeDataAdapter _dict = mInfo.Dictionary;
						
			return null;
		}
		
		public override object CreateInstance()
		{
			return new User();
		}		
	}

	 /// <summary>
	 /// Dispatches the same Index, Show, Delete, Save and List actions as EmployeeControllerProxy,
	 /// plus List2, List3 and List4.
	 /// </summary>
	 public class Employee2ControllerProxy : EntityProxy<Bee.OPOADemo.Controllers.Employee2Controller>
	{
		public override object GetPropertyValue(object obj, string propName)
		{		
			Bee.OPOADemo.Controllers.Employee2Controller __instance = (Bee.OPOADemo.Controllers.Employee2Controller)obj;
			switch ( propName )
			{
				case "ControllerName" :
					return __instance.ControllerName;			
			}
			return null;			
		}
		
		public override void SetPropertyValue(object obj, string propName, object val)
		{
			Bee.OPOADemo.Controllers.Employee2Controller __instance = (Bee.OPOADemo.Controllers.Employee2Controller)obj;
			propName = propName.ToLower();
			if ( val == null || val == DBNull.Value ) return;
			switch ( propName )
			{
			}		
		}

		public override object Invoke(object obj, string methodName, BeeDataAdapter dataAdapter)
		{
			Bee.OPOADemo.Controllers.Employee2Controller __instance = (Bee.OPOADemo.Controllers.Employee2Controller)obj;
			ReflectionUtil.MethodInfo mInfo = ReflectionUtil.FindMethod(typeof(Bee.OPOADemo.Controllers.Employee2Controller), methodName, dataAdapter);
			string signature = mInfo.Signature;
			BeeDataAdapter _dict = mInfo.Dictionary;		
			// The order of the cases does not matter because each signature string is distinct.
			switch ( signature )
			{
				case "Bee.Web.PageResult Index(Bee.BeeDataAdapter)" :
					return __instance.Index((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
				case "Void Delete(Int32)" :
					__instance.Delete((int)ConvertUtil.Convert(_dict["id"], typeof(int)));
					return null;
				case "Bee.Web.PageResult Show(Int32)" :
					return __instance.Show((int)ConvertUtil.Convert(_dict["id"], typeof(int)));
				case "Void Save(Bee.OPOADemo.Models.User)" :
					// Save is matched on the full model type name, so moving User to another
					// namespace changes the signature and the case stops matching.
					__instance.Save((Bee.OPOADemo.Models.User)ConvertUtil.Convert(_dict["obj"], typeof(Bee.OPOADemo.Models.User)));
					return null;
				case "Bee.Web.PageResult List2(Bee.BeeDataAdapter)" :
					// List, List2, List3 and List4 share the parameter type, so each is chosen by
					// its method name inside the signature.
					return __instance.List2((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
				case "Bee.Web.PageResult List(Bee.BeeDataAdapter)" :
					return __instance.List((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
				case "Bee.Web.PageResult List4(Bee.BeeDataAdapter)" :
					return __instance.List4((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
				case "Bee.Web.PageResult List3(Bee.BeeDataAdapter)" :
					return __instance.List3((BeeDataAdapter)ConvertUtil.Convert(_dict["dataAdapter"], typeof(BeeDataAdapter)));
			}
			return null;
		}
		
		public override object CreateInstance()
		{
			// Each call returns a new Employee2Controller, as the other proxies do for their own
			// types.
			return new Bee.OPOADemo.Controllers.Employee2Controller();
		}		
	}
}
