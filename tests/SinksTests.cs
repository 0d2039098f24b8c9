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
    [Fact]
    public void EventsReachTheFieldAsColouredLinesInOrderOnUpdate()
    {
        Player.Reset(new System.IO.StringWriter());
        var readout = new GameObject("readout").AddComponent<TextFieldController>();
        Player.Fill(readout.gameObject);
        var field = (Text)typeof(TextFieldController).GetField("_field", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(readout);
        var log = new LoggerConfiguration().WriteTo.TextField(readout).CreateLogger();
        log.Information("one");
        log.Warning("two");
        log.Error("three");
        Assert.Equal("", field.text ?? "");
        var seen = new List<string>();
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
    public void NullArgumentsAreRefused()
    {
        Assert.Throws<ArgumentNullException>(() => TextFieldSinkExtensions.TextField(null, null));
        Assert.Throws<ArgumentNullException>(() => new LoggerConfiguration().WriteTo.TextField(null, outputTemplate: null));
        Assert.Throws<ArgumentNullException>(() => new LoggerConfiguration().WriteTo.TextField(null, formatter: null));
    }
}
