/*
 * Tests the UI widgets one at a time under a frame-driven Player: the loading bar and radial fill,
 * the input field animation, notifications and the curtain. Make builds each widget on an inactive
 * GameObject, adds the components it needs beside it, and lets Player.Fill populate references.
 * Only then does it activate the object, so anything run on activation sees a complete widget. The
 * constructor resets Player with a fresh writer, and xUnit builds a new instance for every test.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRC.PackageManagement.FSM.Controllers.Persistent;
using VRC.PackageManagement.UI;
using Xunit;

public class WidgetTests
{
    static T Make<T>(params System.Type[] beside) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        foreach (var type in beside) go.AddComponent(type);
        var component = go.AddComponent<T>();
        Player.Fill(go);
        go.SetActive(true);
        return component;
    }

    public WidgetTests() => Player.Reset(new StringWriter());

    [Fact]
    public void LoadingBarAndRadialFillFillWithFrameTimeAndRestartOnceFull()
    {
        var bar = Make<LoadingBar>(typeof(Slider));
        var fill = Make<RadialFill>();
        // Giving the fill the bar's speed makes both advance at the same rate and show the same
        // percentage each frame.
        fill.Speed = bar.speed;
        // At 5 s the bar reads 50%, so it fills in 10 s. Six more seconds passes full, so it shows
        // 100% and restarts, and 1 s later it reads 10%, so the overshoot is not carried over.
        foreach (var (seconds, shown) in new[] { (5f, "50%"), (6f, "100%"), (1f, "10%") })
        {
            Player.Frame(seconds);
            Assert.Equal(shown, bar.percentage.text);
            Assert.Equal(shown, fill.percentage.text);
        }
        // With restart off, a 20 s frame clamps at 100% and the next frame leaves it there instead
        // of starting over.
        bar.restart = fill.restart = false;
        Player.Frame(20);
        Player.Frame(1);
        Assert.Equal("100%", bar.percentage.text);
        Assert.Equal("100%", fill.percentage.text);
    }

    [Fact]
    public void InputFieldAnimationFollowsClicksTextAndFieldTrigger()
    {
        var field = Make<InputFieldAnimation>(typeof(TMP_InputField), typeof(Animator));
        var animator = field.GetComponent<Animator>();
        // With empty text and no click the field settles in the disable state.
        Player.Frame(0.1f);
        Assert.Equal("disable", animator.LastState);
        field.OnPointerClick(new PointerEventData());
        Player.Frame(0.1f);
        Assert.Equal("active", animator.LastState);
        Assert.True(field.Trigger.activeSelf);
        // FieldTrigger closes the field at once, without waiting for a frame, and hides the
        // trigger object.
        field.FieldTrigger();
        Assert.Equal("disable", animator.LastState);
        Assert.False(field.Trigger.activeSelf);
        // Once the field holds text it stays active, so a later click followed by FieldTrigger
        // still ends active while the trigger is hidden.
        field.GetComponent<TMP_InputField>().text = "name";
        Player.Frame(0.1f);
        Assert.Equal("active", animator.LastState);
        field.OnPointerClick(new PointerEventData());
        field.FieldTrigger();
        Player.Frame(0.1f);
        Assert.Equal("active", animator.LastState);
        Assert.False(field.Trigger.activeSelf);
    }

    [Fact]
    public void ANotificationWithOrWithoutAnIconOpensAndGoesAfterFiveSeconds()
    {
        var manager = Make<NotificationManager>();
        // The prefab gets its Animator and Notification before Fill, so spawned copies carry
        // filled references.
        manager.NotificationPrefab.AddComponent<Animator>();
        manager.NotificationPrefab.AddComponent<Notification>();
        Player.Fill(manager.NotificationPrefab);
        manager.Title = "Title";
        manager.Description = "Description";
        manager.Icon = new Sprite();
        manager.SpawnNotification();
        // A null icon must leave the second notification's image empty rather than reuse the
        // earlier sprite.
        manager.Icon = null;
        manager.SpawnNotification();
        var withIcon = manager.transform.GetChild(0).GetComponent<Notification>();
        var without = manager.transform.GetChild(1).GetComponent<Notification>();
        Assert.Equal(("Title", "Description"), (withIcon.Title.text, withIcon.Description.text));
        Assert.NotNull(withIcon.Icon.sprite);
        Assert.Equal("open", withIcon.GetComponent<Animator>().LastTrigger);
        Assert.Null(without.Icon.sprite);
        Assert.Equal("open", without.GetComponent<Animator>().LastTrigger);
        // Unity's overloaded == makes destroyed objects compare equal to null, so both
        // notifications exist at 4.9 s and are gone by 5.1 s.
        Player.Frame(4.9f);
        Assert.True(withIcon != null && without != null);
        Player.Frame(0.2f);
        Assert.True(withIcon == null && without == null);
    }

    [Fact]
    public void CurtainKeepsTheFirstViewBlocksInputAndResetsItsMessageOnHide()
    {
        var first = Make<CurtainView>();
        var second = Make<CurtainView>();
        // Curtain is static and keeps only the first view it is given, so the second view never
        // receives the message.
        Curtain.Initialize(first);
        Curtain.Initialize(second);
        Curtain.Show(true);
        Curtain.SetMessage("Working");
        Assert.True(first.gameObject.activeSelf);
        // While shown, the curtain clears blocksRaycasts on the main UI canvas group so it stops
        // taking pointer input, and hiding sets it back.
        Assert.False(first.mainUICanvasGroup.blocksRaycasts);
        Assert.Equal("Working", first.label.text);
        Assert.Equal("", second.label.text);
        Curtain.Show(false);
        Assert.False(first.gameObject.activeSelf);
        Assert.True(first.mainUICanvasGroup.blocksRaycasts);
        // Hiding also resets the label to its default wait text.
        Assert.Equal("Please Wait...", first.label.text);
    }
}
