/*
 * Checks the 3D board view: a position places piece objects on the right squares, the screen point
 * of every square picks that square back when the board is seen from either side, and an animated
 * capture and castling leave the pieces where the moves put them.
 */
using System.Linq;
using Sah.Core;
using UnityEngine;
using Xunit;

[Collection("Unity")]
public class BoardViewTests
{
    static readonly string[] Pieces = { "Pawn", "Knight", "Bishop", "Rook", "Queen", "King" };

    static BoardView View(Scene scene, string fen)
    {
        var view = scene.Root.AddComponent<BoardView>();
        view.SetBoard(0);
        view.SetPosition(new Board(fen));
        return view;
    }

    // The squares that hold a piece object.
    internal static int[] Occupied(BoardView view) => view.transform.Cast<Transform>()
        .Where(t => Pieces.Contains(t.gameObject.name))
        .Select(t => Square(t.position)).OrderBy(s => s).ToArray();

    /// <summary>
    /// Reads a world position as a square on a board of one unit per square centred on the origin,
    /// x giving the file and z the rank: (-3.5, 0, 3.5) gives 7 * 8 + 0 = 56.
    /// </summary>
    static int Square(Vector3 p) => Mathf.FloorToInt(p.z + 4f) * 8 + Mathf.FloorToInt(p.x + 4f);

    [Fact]
    public void ShowsAPositionAndPicksEverySquareFromBothSides()
    {
        using var scene = new Scene();
        var view = View(scene, "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1");
        // The start position fills squares 0 to 15 and 48 to 63.
        Assert.Equal(Enumerable.Range(0, 16).Concat(Enumerable.Range(48, 16)), Occupied(view));
        foreach (var white in new[] { true, false })
        {
            view.LookFrom(white, true);
            Scene.Frames(1);
            for (int s = 0; s < 64; s++) Assert.Equal(s, view.Pick(view.ScreenPoint(s)));
        }
    }

    [Fact]
    public void AnimatesACaptureAndCastling()
    {
        using var scene = new Scene();
        const string fen = "4k3/8/8/3p4/4P3/8/8/4K2R w K - 0 1";
        var view = View(scene, fen);
        var board = new Board(fen);
        view.StartCoroutine(view.Animate(board, new Move(28, 35)));
        Scene.Frames(20);
        // e4 takes on d5: the king on 4, the rook on 7, the capturing pawn now on 35 and the black
        // king on 60 are all that remain.
        Assert.Equal(new[] { 4, 7, 35, 60 }, Occupied(view));
        board.Play(new Move(28, 35));
        // The black king's step to 59 is played only on the board, to give white the turn, so the
        // view still shows that king on 60.
        board.Play(new Move(60, 59));
        view.StartCoroutine(view.Animate(board, new Move(4, 6)));
        Scene.Frames(20);
        // Castling 4 to 6 also brings the rook from 7 to 5.
        Assert.Equal(new[] { 5, 6, 35, 60 }, Occupied(view));
    }
}
