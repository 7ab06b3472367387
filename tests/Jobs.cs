// Each test plays a job through the start in example/, typed as a user would, in a fresh process.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Drives the example game through its console. Play feeds a whole script to a new process and
/// returns everything it printed, Screens and Last cut that text into one game's screens, and each
/// fact asserts on them. In a script, a line gives a frame count and the inputs held; host, server
/// and join add games numbered from 0; and as picks the game that receives later input. A screen is
/// a line starting with game N: plus the lines under it indented by two spaces.
/// </summary>
public class Jobs {
	/// <summary>
	/// There are eight names, so the colour test takes indices modulo 8 and expects eight clicks to
	/// return to the first colour.
	/// </summary>
	static string[] Colours = "blue red yellow green magenta black gray cyan".Split();
	/// <summary>
	/// Both scripts end with as 0 so that the following input goes to the host, game 0; Four gives
	/// the players games 0 to 3.
	/// </summary>
	const string Two = "host Ann\njoin Bob\nas 0\n", Four = "host Ann\njoin Bob\njoin Cy\njoin Di\nas 0\n";
	const string Start = "1 Mouse X=90\n1 Fire1\n"; // the host turns to the start button
	// every game turns to the next player and clicks: only the imposter's click kills
	static string TryKill(int players) => string.Concat(Enumerable.Range(0, players).Select(k => $"as {k}\n1 Mouse X={(k < players - 1 ? 45 : -45)}\n1\n1 Fire1\n"));

	/// <summary>
	/// Closing standard input before reading lets the game reach the end of its script and exit,
	/// and ReadToEnd waits for that; the output holds every game's screens from the one process.
	/// </summary>
	static string Play(string lines) {
		var start = Process.Start(new ProcessStartInfo("dotnet", AppContext.BaseDirectory + "example.dll") { RedirectStandardInput = true, RedirectStandardOutput = true });
		start.StandardInput.Write(lines);
		start.StandardInput.Close();
		return start.StandardOutput.ReadToEnd();
	}

	// game N's screens, in the order printed
	static string[] Screens(string output, int game = 0) => Regex.Matches(output, $@"^game {game}:.*(\n  .*)*", RegexOptions.Multiline).Select(m => m.Value).ToArray();

	/// <summary>
	/// Enumerable.Last throws when the game printed no screen, which fails the test.
	/// </summary>
	static string Last(string output, int game) => Screens(output, game).Last();

	// a 44-byte header, then samples of 0.5, then 0.5 and 0 by turns: silence to the game, which counts zeros
	static string Wav(int sound, int quiet) {
		var file = Path.GetTempFileName();
		// Odd offsets are the high bytes of 16-bit samples, so 64 there gives 0x4000, half of full
		// scale. For Wav(4000, 8000) the file has 24044 bytes: offsets 45 to 8043 give samples 0
		// to 3999, and from offset 8045 only offsets with i % 4 == 1 are set.
		File.WriteAllBytes(file, new byte[44 + 2 * sound + 2 * quiet].Select((b, i) => (byte)(i > 44 && i % 2 == 1 && (i < 44 + 2 * sound || i % 4 == 1) ? 64 : 0)).ToArray());
		return file;
	}

	[Fact]
	public void HostJoinServe() {
		// Server mode adds game 0 without a player, so the server lists Ann and the nameless join
		// as Player 2, and its screen shows no camera.
		var server = Last(Play("server\njoin Ann\njoin\nas 0\n"), 0);
		Assert.Matches("player Ann .*\n  player Player 2 ", server);
		Assert.DoesNotContain("camera on", server);
		var output = Play("host Ann\njoin\n");
		// The host's colour is read from its Host line, and the client must list Ann with that
		// same colour.
		var colour = Regex.Match(output, @"Host \| Ann (\w+) ").Groups[1].Value;
		Assert.Contains(colour, Colours);
		Assert.Matches($@"lobbyScene ClientOnly \| Player 2 .*\n.*\n  player Ann {colour} [^\n]*$", output);
	}

	[Fact]
	public void WalkAndJumpOnlyFromTheGround() {
		// Screens count from host: 1 is after one walking frame, 3 is 38 frames into the jump, 4
		// follows a Jump pressed in mid-air, and 5 expects the player back on the ground at the
		// same spot.
		var screens = Screens(Play("host\n1 Vertical=1\n1 Jump\n38\n1 Jump\n60\n"));
		Assert.Matches(@"at \(0.00, 1.00, 0.24\) .*\| walking", screens[1]);
		Assert.Contains("at (0.00, 3.9", screens[3]);
		Assert.Contains("at (0.00, 1.00, 0.24)", screens[5]);
	}

	[Fact]
	public void LookAround() {
		// Mouse X=45 turns the view to +x, and Mouse Y=100 must end looking straight up, so either
		// sign of zero is accepted.
		var screens = Screens(Play("host\n1 Mouse X=45\n1 Mouse Y=100\n"));
		Assert.Contains("looking (1.00, 0.00, 0.00)", screens[1]);
		Assert.Matches(@"looking \(-?0.00, 1.00, -?0.00\)", screens[2]);
	}

	[Fact]
	public void Emote() => Assert.Contains("| dancing", Play("host\n1 q\n"));

	[Fact]
	public void ColourCyclesAndIsRefusedOnceTheMatchStarted() {
		// as 0 prints no screen, so screens 0 and 1 come from host and join, and screen 2 follows
		// the first click. Screen 16 follows the eighth click, and 8 % 8 brings back the first
		// colour; the click after Start must leave Bob's view of Ann in that colour.
		var output = Play(Two + "1 Fire1\n" + string.Concat(Enumerable.Repeat("1\n1 Fire1\n", 7)) + Start + "2\n1 Fire1\nas 1\n");
		var colours = Screens(output).Select(s => Array.IndexOf(Colours, Regex.Match(s, @"\| Ann (\w+)").Groups[1].Value)).ToArray();
		Assert.Equal((colours[0] + 1) % 8, colours[2]);
		Assert.Equal(colours[0], colours[16]);
		Assert.Matches($"mainScene .*(\n  .*)*\n  player Ann {Colours[colours[0]]}", Last(output, 1));
	}

	[Fact]
	public void StartMatch() {
		var output = Play(Four + Start + "as 1\nas 2\nas 3\n");
		// A single announcement in the whole output means exactly one of the four games was made
		// imposter.
		Assert.Single(Regex.Matches(output, "you are the imposter"));
		var screens = Enumerable.Range(0, 4).Select(k => Last(output, k)).ToArray();
		Assert.All(screens, s => Assert.Matches(@"mainScene .*\| match started", s));
		Assert.Single(screens, s => s.Contains("| imposter"));
		Assert.Contains("player Ann ", screens[1]);
	}

	[Fact]
	public void OnePromptAtATime() {
		// Only each screen's first line is kept; each turn is followed by one idle frame, and that
		// frame's screen shows the prompt for the button now faced.
		var screens = Screens(Play(Two + "2\n1 Mouse X=90\n1\n1 Mouse X=45\n1\n1 Mouse Y=45\n1\n")).Select(s => s.Split('\n')[0]).ToArray();
		Assert.EndsWith("| prompt colour: colour", screens[2]);
		Assert.EndsWith("| prompt start: start", screens[4]);
		Assert.EndsWith("| prompt emergency: emergency", screens[6]);
		Assert.DoesNotContain("prompt", screens[8]);
	}

	[Fact]
	public void KillOnlyAsImposterInTheMatch() {
		// TryKill turns the host by +45, so -45 faces it forward again before Start. No body may
		// appear before the match, and after the second round every game must show a body named
		// after the one dead player.
		var output = Play(Four + TryKill(4) + "as 0\n1 Mouse X=-45\n" + Start + TryKill(4) + "as 0\nas 1\nas 2\nas 3\n");
		Assert.DoesNotContain("  body", output[..output.IndexOf("game Start")]);
		Assert.Matches(@"prompt kill: Kill: \w+", output);
		var screens = Enumerable.Range(0, 4).Select(k => Last(output, k)).ToArray();
		var victim = Regex.Match(screens.Single(s => s.Contains("| dead")), @"\| (\w+ \w+) at").Groups[1];
		Assert.All(screens, s => Assert.Contains($"  body {victim} ", s));
	}

	[Fact]
	public void GhostFliesAndStaysAGhost() {
		// Eve joins mid-match as game 2 and starts dead. Ten frames move her 0.80, sprinting
		// doubles that to 1.60, and after she looks up the same walk lifts her 0.80 without moving
		// her forward. The host's emergency then sends her to the lobby still dead.
		var screens = Screens(Play(Two + Start + "join Eve\n10 Vertical=1\n10 Vertical=1 Sprint\n1 Mouse Y=45\n10 Vertical=1\nas 0\n1 Mouse X=-45\n1 Fire1\nas 2\n"), 2);
		Assert.Matches(@"mainScene .*\| dead", screens[0]);
		Assert.Contains("at (4.00, 1.00, 0.80)", screens[1]);
		Assert.Contains("at (4.00, 1.00, 2.40)", screens[2]);
		Assert.Contains("at (4.00, 1.80, 2.40)", screens[4]);
		Assert.Matches(@"lobbyScene .*\| dead", screens[5]);
	}

	[Fact]
	public void EmergencyMeetingUnlessTooFewCrew() {
		// With four players, the emergency ends only the match and leaves Bob in the lobby with
		// the match still marked as started; with two, the same button ends the whole game.
		var output = Play(Four + Start + "1 Mouse X=-45\n1 Fire1\nas 1\n");
		Assert.Contains("match ending", output);
		Assert.Matches(@"lobbyScene .*\| match started", Last(output, 1));
		output = Play(Two + Start + "1 Mouse X=-45\n1 Fire1\n");
		Assert.Contains("game ending", output);
		Assert.DoesNotContain("match ending", output);
	}

	[Fact]
	public void ReportABody() {
		// Bob turns toward Eve's body and down, then clicks; the report must be logged in all
		// three games.
		var output = Play(Two + Start + "join Eve\nas 1\n1 Mouse X=45 Mouse Y=-15\n1\n1 Fire1\n");
		Assert.Contains("prompt report: report: Eve", output);
		Assert.Equal(3, Regex.Matches(output, @"\[game \d\] Player Bob has has reported Eve").Count);
		Assert.Contains("lobbyScene", Last(output, 1));
	}

	[Fact]
	public void EndOfGame() {
		// With three players, the kill round ends the game, no body is ever shown, and the host
		// can press Start a second time.
		var output = Play("host Ann\njoin Bob\njoin Cy\nas 0\n" + Start + TryKill(3) + "as 1\nas 2\nas 0\n" + Start);
		Assert.Contains("game ending", output);
		Assert.DoesNotContain("  body ", output);
		Assert.All(new[] { 1, 2 }, k => Assert.Matches(@"lobbyScene[^|]*\|[^|]*\| sensitivity [^|]*\n", Last(output, k)));
		Assert.Equal(2, Regex.Matches(output, "game Start").Count);
	}

	[Fact]
	public void GrabCarryThrow() {
		const string grab = "host\n1 Mouse Y=-15\n2\n1 Fire1\n5 Fire1\n";
		var screens = Screens(Play(grab + "1 Fire1 Mouse Y=-25\n5 Fire1\n1 Fire1 Mouse Y=40\n5 Fire1\n20 Fire1 Vertical=1\n40\n"));
		Assert.Contains("crate at (0.00, 1.10, 0.87)", screens[4]); // 1 m in front of the view
		Assert.Contains("crate at (0.00, 0.96, 0.77)", screens[6]); // at most 40 degrees below it
		Assert.Contains("crate at (0.00, 1.60, 1.00)", screens[8]); // and while looking level
		Assert.Matches(@"crate at \(0.00, 0.50, 1\d.\d\d\)", screens[10]); // thrown on release at about the carry speed
		// This run presses Fire2 while still holding Fire1, and 30 frames later the crate must
		// rest around z 5.
		Assert.Matches(@"crate at \(0.00, 0.50, 5.\d\d\)", Screens(Play(grab + "1 Fire1 Mouse Y=15\n5 Fire1\n1 Fire1 Fire2\n30\n"))[8]);
	}

	[Fact]
	public void VoiceChat() {
		// Push-to-talk holds c for 60 frames; games 1 and 2 must play all 4000 samples at the 0.50
		// peak that Wav writes, while the speaking game 0 plays nothing.
		var output = Play($"host\njoin\njoin\nas 0\nmic {Wav(4000, 0)}\nptt on\n60 c\n");
		Assert.Matches(@"\[game 1\] Player plays 4000 samples, loudest 0.50(.|\n)*\[game 2\] Player plays 4000", output);
		Assert.DoesNotContain("[game 0] Player plays", output);
	}

	[Fact]
	public void VoiceActivatedSendsNoSilenceAndTheDeadAreMuted() {
		// Without push-to-talk, the whole file must give exactly one play; the second run expects
		// no playback from Eve, who joined dead.
		Assert.Single(Regex.Matches(Play($"host\njoin\nas 0\nmic {Wav(4000, 8000)}\n200\n"), "plays"));
		Assert.DoesNotContain("plays", Play(Two + Start + $"join Eve\nmic {Wav(4000, 0)}\nptt on\n60 c\n"));
	}

	[Fact]
	public void PauseMenu() {
		// Screen 2, taken after a click while paused, must equal screen 1; the two sliders set to
		// 1 then show sensitivity 1010 and fov 90.
		var screens = Screens(Play("host\n1 escape\n1 Fire1\nslide sensitivity 1\nslide fov 1\n1\n"));
		Assert.Contains("sensitivity 100.0 fov 60.0 | paused", screens[1]);
		Assert.Equal(screens[1], screens[2]);
		Assert.Contains("sensitivity 1010.0 fov 90.0 | paused", screens[5]);
	}

	[Fact]
	public void Leave() {
		// After Bob leaves, his game returns to the offline menu and the host's last screen no
		// longer names him.
		var output = Play(Two + "as 1\nleave\nas 0\n");
		Assert.StartsWith("game 1: menuScene Offline", Last(output, 1));
		Assert.DoesNotContain("Bob", Last(output, 0));
	}
}
