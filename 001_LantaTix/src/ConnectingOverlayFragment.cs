/*
 * Inflates the connecting-overlay layout as this fragment's view, with no state or logic of its
 * own.
 */
using Android.OS;
using AndroidX.Fragment.App;
using Android.Views;

namespace LantaTix {
	public class ConnectingOverlayFragment : Fragment {
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
			return inflater.Inflate(Resource.Layout.fragment_connecting_overlay, container, false);
		}
	}
}
