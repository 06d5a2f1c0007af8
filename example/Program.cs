// The start: does the loader's part and the game's, then shows each piece that the plug-in added
// as the hammer shows it. Each argument is a server's config file, joined in turn.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Managers;

Chainloader.LoadPlugins(Assembly.Load("MOARChests"));
foreach (var server in args)
{
    SynchronizationManager.JoinServer(server);
}
PrefabManager.RegisterPrefabs();

foreach (var piece in PieceManager.Instance.Pieces)
{
    var config = piece.PieceConfig;
    var name = LocalizationManager.Instance.Translate(piece.PiecePrefab.GetComponent<Piece>().m_name, "English");
    var recipe = string.Join(", ", config.Requirements.Select(r => $"{r.Amount} {r.Item}"));
    var rows = piece.PiecePrefab.GetComponent<Container>().m_height;
    Console.WriteLine($"{config.PieceTable} > {config.Category} > {name}: {recipe}; {rows} rows");
}
