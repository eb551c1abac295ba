using Engine;
using Engine.Graphics;
using Engine.Platform;

public class Enemy : Fighter {
	public Enemy(string tagName)
		: base(tagName) {

	}

	public override Element Duplicate(string newTag) {
		Enemy clone = new Enemy(newTag);
		CopyTo(clone);
		return clone;
	}
}
