/*
 * Tests the Serilog sink that writes log events into a TextFieldController's Text. Readout resets
 * the Player, builds and fills a controller, reads its private _field by reflection, and returns
 * that Text with a logger writing to the controller. Events are not shown when logged; they reach
 * the field only as Player.Frame runs. Each event replaces the field's text with one line coloured
 * by level.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Serilog;
using Serilog.Sinks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SinksTests
{
    /// <summary>
    /// A controller with its field, and a logger that writes to it.
    /// </summary>
    static (Text, Serilog.Core.Logger) Readout()
    {
        Player.Reset(new System.IO.StringWriter());
        var readout = new GameObject("readout").AddComponent<TextFieldController>();
        Player.Fill(readout.gameObject);
        var field = (Text)typeof(TextFieldController).GetField("_field", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(readout);
        return (field, new LoggerConfiguration().WriteTo.TextField(readout).CreateLogger());
    }

    [Fact]
    public void EventsReachTheFieldAsColouredLinesInOrderOnUpdate()
    {
        var (field, log) = Readout();
        log.Information("one");
        log.Warning("two");
        log.Error("three");
        // Nothing reaches the field before a frame runs. The ?? "" covers a text that was never
        // set.
        Assert.Equal("", field.text ?? "");
        var seen = new List<string>();
        // The loop polls up to 400 frames and records each new text. The three lines must appear
        // in the order they were logged, so every event gets a frame of its own.
        for (var i = 0; i < 400 && seen.Count < 3; i++)
        {
            Player.Frame(0.01f);
            if (!string.IsNullOrEmpty(field.text) && !seen.Contains(field.text)) seen.Add(field.text);
            Thread.Sleep(5);
        }
        Assert.Equal(new[]
        {
            "<color=\"#FFFFFF\">[INF] one</color>",
            "<color=\"#FEC107\">[WRN] two</color>",
            "<color=\"#F10000\">[ERR] three</color>"
        }, seen);
    }

    [Fact]
    public void EventsFromManyThreadsAtOnceAllPassAndTheLastIsShown()
    {
        var (field, log) = Readout();
        var threads = new List<Thread>();
        for (var t = 0; t < 8; t++)
        {
            // 8 threads log 20000 events each, 160000 in all, before "last".
            threads.Add(new Thread(() => { for (var i = 0; i < 20000; i++) log.Information("busy"); }));
        }
        threads.ForEach(thread => thread.Start());
        threads.ForEach(thread => thread.Join());
        log.Information("last");
        // The field has up to 2000 frames to work through the backlog and settle on the final
        // event.
        for (var i = 0; i < 2000 && field.text != "<color=\"#FFFFFF\">[INF] last</color>"; i++)
        {
            Player.Frame(0.01f);
            Thread.Sleep(5);
        }
        Assert.Equal("<color=\"#FFFFFF\">[INF] last</color>", field.text);
    }

    [Fact]
    public void NullArgumentsAreRefused()
    {
        // The extension checks its arguments for null whether it is called directly or through
        // either overload.
        Assert.Throws<ArgumentNullException>(() => TextFieldSinkExtensions.TextField(null, null));
        Assert.Throws<ArgumentNullException>(() => new LoggerConfiguration().WriteTo.TextField(null, outputTemplate: null));
        Assert.Throws<ArgumentNullException>(() => new LoggerConfiguration().WriteTo.TextField(null, formatter: null));
    }
}
