// Stand-in for TextMeshPro, not TextMeshPro: a text that the game sets and reads.
namespace TMPro {
	public class TMP_Text : UnityEngine.Component {
		public string text = "";
	}
}
