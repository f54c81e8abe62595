using System.Collections.Generic;

namespace Alrovio.App.Services;

// プレビューが描いた結果。ページ渡し（レイアウト情報）に見た目の何処で当たったかを足し WebVTT のクリック領域と読み面の箱を作る（方針 doc/STRIP.md 第 4 章・13 章）。
public sealed record MenuDrawn(
    int[] Pixels, int W, IReadOnlyList<MenuDrawnBox> Boxes)
{
    // 字の送り量は描いたキャンバスの幅で違う。読み窓の文字量を pt に直すためだけに書き出す（方針 doc/READING.md 2 章）。字面や配置には関わらない、描画の結果の抜き出し。
    public IReadOnlyDictionary<string, double> TipWidths { get; init; }
        = new Dictionary<string, double>();
}

// 見た目の四角が何に当たるか。Place は発話。X0Y0X1Y1 は見た目の pt（左上原点、縦を下へ）。Across は 1 行の四角の上辺からの伸びを上辺の幅で割った比、積み上げの切り分け用（方針 doc/STRIP.md 13 章）。
public sealed record MenuDrawnBox(
    MenuPlace Place, double X0, double Y0, double X1, double Y1)
{
    /// <summary>
    /// Left at 0 unless set in an initializer; it sits outside the positional constructor, so
    /// deconstruction does not return it.
    /// </summary>
    public double Across { get; init; }
}
