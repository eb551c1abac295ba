using Microsoft.Xna.Framework.Graphics;

namespace RVIILib
{
    /// <summary>
    /// 描画に使用される IGraphicsDevice の実装。
    /// </summary>
    public class GraphicsObjects : IGraphicsDevice
    {
        /// <summary>
        /// Visual uses this batch's GraphicsDevice to create text textures and switch render
        /// targets.
        /// </summary>
        private SpriteBatch mySpriteBatch;
        /// <summary>
        /// Visual.Paint stretches this texture over the target rectangle and tints it, so it must
        /// be assigned before painting.
        /// </summary>
        private Texture2D myPlaneTex;

        /// <summary>
        /// シーンのフレームバッファを描画する SpriteBatch を取得または設定します。
        /// </summary>
        public SpriteBatch SpriteBatch { get { return this.mySpriteBatch; } set { this.mySpriteBatch = value; } }
        /// <summary>
        /// 単色描画に使用するテクスチャを取得または設定します。
        /// </summary>
        public Texture2D PlaneTex { get { return this.myPlaneTex; } set { this.myPlaneTex = value; } }
    }

    /// <summary>
    /// シェーダー ファイルを表現するオブジェクトです。
    /// </summary>
    public class ShaderInfo : ContentInfo<Effect>
    {
        /// <summary>
        /// ShaderInfo クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="tagName">ショートカット名</param>
        public ShaderInfo(string tagName) : base(tagName)
        {
        }
    }
}
