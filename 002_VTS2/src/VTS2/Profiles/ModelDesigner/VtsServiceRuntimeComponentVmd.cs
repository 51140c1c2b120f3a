/*
 * On initialization, adds a VmdSmipExtensionFactory to the global schema-map-in-place extensions
 * through AddIfTypeNotExists. Teardown does nothing.
 */
using VSoft.Framework.Composition;
using VTS2.Base.Data.Map;
using VTS2.Base.Utilities;
using VTS2.Profiles.ModelDesigner.Data.Map;

namespace VTS2.Profiles.ModelDesigner
{
	[ApplicationComponentMetadata("VtsServiceRuntimeComponentVmd", "Vts2ArchitektRuntime",
		ApplicationComponentSource.FromAssembly)]
	public class VtsServiceRuntimeComponentVmd : IApplicationComponent
	{
		private const string ComponentRtName = "Vts2ArchitektRuntime";

		public void Initialize()
		{
			SchemaMapInPlace.GlobalExtensions.AddIfTypeNotExists(new VmdSmipExtensionFactory());
		}

		public void TearDown()
		{
		}
	}
}
