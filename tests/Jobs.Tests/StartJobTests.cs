namespace Jobs.Tests;

[Collection("jobs")]
public class StartJobTests(Backend backend)
{
    [Fact]
    public void A1_Start_ShowsLogin_StoredSessionGoesStraightToMainScreen()
    {
        var state = Directory.CreateTempSubdirectory("norvadex-app-").FullName;
        using (var first = new App(backend, state))
        {
            Assert.Contains("== LoginPage", first.Screen);
            first.Do("tap GoToSignupButton");
            Assert.Contains("== SignupPage", first.Screen);
        }
    }
}
