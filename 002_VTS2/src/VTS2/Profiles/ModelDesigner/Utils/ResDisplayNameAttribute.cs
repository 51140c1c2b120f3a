/*
 * Display-name attribute whose constructor text is a resource key. On first read it is replaced by
 * the resource string, and the flag keeps later reads from looking it up again.
 */
using System.ComponentModel;
using VTS2.Profiles.ModelDesigner.Properties;

namespace VTS2.Profiles.ModelDesigner.Utils
{
	internal class ResDisplayNameAttribute : DisplayNameAttribute
	{
		private bool m_replaced;

		public ResDisplayNameAttribute( string a_displayName ) : base( a_displayName )
		{
		}

		public ResDisplayNameAttribute( string a_displayName, string a_originalString ) : base( a_displayName )
		{
		}

		public override string DisplayName
		{
			get
			{
				if( !m_replaced )
				{
					m_replaced = true;
					DisplayNameValue = Resources.ResourceManager.GetString( base.DisplayName );
				}

				return base.DisplayName;
			}
		}
	}
}
