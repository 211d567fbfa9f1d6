using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Xunit;

namespace Client.Tests;

public class StartTests
{
    [Fact]
    public void J1_StartOpensTheLoginScene()
    {
        using var form = new TargetForm();
        var scene = Assert.IsType<LoginScene>(DXControl.ActiveScene);
        Assert.Equal(new System.Drawing.Size(1024, 768), scene.Size);
        Assert.NotNull(scene.LoginBox);
    }
}

public class GameSceneTests
{
    [Fact]
    public void StartGameOverTheConnectionOpensTheGameScene()
    {
        var (scene, _) = TestGame.Enter();
        Assert.Same(scene, GameScene.Game);
        Assert.Equal("Tester", scene.User.Name);
        Assert.Equal(60, scene.MapControl.Width);
        Assert.NotNull(scene.ClassicHud);
    }
}
