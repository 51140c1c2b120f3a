/*
 * Category attribute whose text is used as a resource key; the base class asks once for its
 * localized string and keeps the key if the lookup returns null.
 */
using System;
using System.ComponentModel;
using VTS2.Profiles.ModelDesigner.Properties;

namespace VTS2.Profiles.ModelDesigner.Utils
{
	[AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
	internal sealed class ResCategoryAttribute : CategoryAttribute
	{
		public ResCategoryAttribute(string a_value)
			: base(a_value)
		{
		}

		protected override string GetLocalizedString(string a_value)
		{
			return Resources.ResourceManager.GetString(a_value);
		}
	}
}
