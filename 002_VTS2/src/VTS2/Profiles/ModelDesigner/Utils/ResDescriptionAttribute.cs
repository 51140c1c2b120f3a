/*
 * Description attribute whose constructor text is a resource key, swapped on first read for the
 * resource string; the flag is set before the lookup so it runs once.
 */
using System;
using System.ComponentModel;
using VTS2.Profiles.ModelDesigner.Properties;

namespace VTS2.Profiles.ModelDesigner.Utils
{
	[AttributeUsage(AttributeTargets.All)]
	internal sealed class ResDescriptionAttribute : DescriptionAttribute
	{
		private bool m_replaced;

		public ResDescriptionAttribute(string description)
			: base(description)
		{
		}

		public override string Description
		{
			get
			{
				if (!m_replaced)
				{
					m_replaced = true;
					DescriptionValue = Resources.ResourceManager.GetString(base.Description);
				}

				return base.Description;
			}
		}
	}
}
