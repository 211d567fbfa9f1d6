/*
 * Creating the form must leave a 1024x768 LoginScene with a login box as the active scene.
 */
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
