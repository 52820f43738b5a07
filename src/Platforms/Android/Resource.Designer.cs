#pragma warning disable 1591

namespace QuadeTec {
    
	public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
		
		public Resource() {
		}
	}
}
