/*
 * Draws a text label that can optionally reveal its text one character at a time. SetText stores
 * the full text and, when typedTime is above zero, Restart empties the shown text. Update then
 * calls TypeText, which adds characters on a timer and can start over after delayToResetText.
 * FormatText rebuilds the text from the label's user data through a function set with
 * SetFormatFunction.
 */
using System;
using UnityEngine;

namespace DUI {
  public class DUILabel : DUIObject {
    public string text = string.Empty;
    private string originalText= string.Empty;
    public float typedTime = 0;
    private float elapsedTime = 0;
    private float delayToResetText = 0;
    private int lastCharIndex = 0;
    private bool finishTyped = false;
    private char[] originalTextCharArray;
    private Func<object,string> formatFunction;

    public DUILabel(Rect rect, string text, float typedTime = 0) {
      SetPosition(rect.x, rect.y);
      SetSize(rect.width, rect.height);
      SetText(text, typedTime);
    }

    public void SetTypedTime(float typedTime, float delayToReset = 0) {
      this.typedTime = typedTime;
      SetDelayToResetText(delayToReset);
    }

    public void SetDelayToResetText(float delay) {
      delayToResetText = delay;
    }
    
    public override void Draw() {
      if(guiStyle == null) {
        guiStyle = DUIHelper.labelStyle;
      }
      base.Draw();
      var guiColor = GUI.color;
      // Uses the hover colour while the mouse is over the label, or always when showHoverAllways
      // is set. The previous GUI.color is restored after drawing so later GUI calls are not
      // tinted.
      Color newGuiColor = mouseHover ? hoverColor : notHoverColor;
      if (showHoverAllways) { newGuiColor = hoverColor; }
      GUI.color = newGuiColor;
      GUI.Label(screenRect, text, guiStyle);
      GUI.color = guiColor;
    }

    public override void Update() {
      base.Update();
      if(typedTime> 0) {
        TypeText();
      }
    }

    public void SetText(string text, float typedTime = 0) {
      this.text = text;
      originalText = text;
      originalTextCharArray = this.originalText.ToCharArray();
      this.typedTime = typedTime;
      if(typedTime > 0) {
        Restart();
      }
    }

    private void TypeText() {
      elapsedTime += Time.deltaTime;
      // Spreads typedTime evenly over the characters: typedTime 2 with the text "abcd" reveals one
      // character every 0.5 seconds.
      float time = typedTime / originalText.Length;
      if (!finishTyped) {
        if(elapsedTime >= time) {
          elapsedTime = 0;
          TypeNextChar();
        }
      }
      else {
        // Once typing has finished, a positive delayToResetText restarts the typing after that
        // delay, so the text keeps looping; with zero the full text stays.
        if(delayToResetText > 0) {
          if(elapsedTime >= delayToResetText) {
            elapsedTime = 0;
            Restart();
          }
        }
      }
    }

    private void TypeNextChar() {
      int index = lastCharIndex;
      if (index >= originalTextCharArray.Length) {
        return;
      }
      else if (index == 0) {
        // Typing from the first character clears whatever text is shown before adding it.
        text = string.Empty;
      }
      text += originalTextCharArray[index];
      lastCharIndex += 1;
      if(lastCharIndex >= originalTextCharArray.Length) {
        finishTyped = true;
      }
    }

    private void Restart() {
      lastCharIndex = 0;
      text = string.Empty;
      finishTyped = false;
    }

    public void Stop() {
      Pause();
      text = string.Empty;
    }

    /// <summary>
    /// Marks typing as finished so TypeText adds no more characters; if a reset delay is set, the
    /// text still restarts after that delay.
    /// </summary>
    public void Pause() {
      lastCharIndex = 0;
      finishTyped = true;
    }

    /// <summary>
    /// Sets the function that builds the label text from the label's user data when FormatText is called.
    /// </summary>
    /// <param name="formatFunction">The function that receives the user data and returns the text.</param>
    public void SetFormatFunction(Func<object,string> formatFunction)
    {
      this.formatFunction = formatFunction;
    }

    public Func<object, string> GetFormatFunction()
    {
      return this.formatFunction;
    }

    public void FormatText(params object[] parameters)
    {
      var userData = GetUserData();
      var formatFunction = GetFormatFunction();
      if(userData != null  && formatFunction != null)
      {
        // SetText is called with its default typedTime of 0, so formatted text is shown whole and
        // any typing effect stops.
        SetText(formatFunction(userData));
      }
    }
  }
}
