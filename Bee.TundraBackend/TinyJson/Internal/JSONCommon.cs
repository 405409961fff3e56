/*
 * Shared reflection settings for TinyJson member selection: opt-in types also scan non-public
 * members but keep only those marked DataMember, while opt-out types keep public members not
 * marked IgnoreDataMember.
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace TinyJson.Internal
{
	static class JSONCommon
	{
		public const BindingFlags OptInBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
		public const BindingFlags OptOutBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;

		public static bool IsPartOfSerializationContract(this MemberInfo fieldInfo, bool isOptIn)
		{
			return (isOptIn && fieldInfo.IsDefined(typeof(DataMemberAttribute), true)) ||
				(!isOptIn && !fieldInfo.IsDefined(typeof(IgnoreDataMemberAttribute), true));
		}
	}
}
