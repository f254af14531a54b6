/*
 * Opens a native dialog that allows several files with no extension filter and shows all their
 * text joined together in one Text. Each chosen path becomes a file URI, and one coroutine loads
 * the files one after another.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using SFB;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;

[RequireComponent(typeof(Button))]
public class CanvasSampleOpenFileTextMultiple : MonoBehaviour, IPointerDownHandler
{
    public Text output;

    public void OnPointerDown(PointerEventData eventData)
    {

    }

    void Start()
    {
        var button = GetComponent<Button>();
        button.onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        var paths = StandaloneFileBrowser.OpenFilePanel("Open File", "", "", true);
        if (paths.Length > 0)
        {
            var list = new List<string>(paths.Length);
            for(int i = 0; i < paths.Length; ++i)
            {
                list.Add(new Uri(paths[i]).AbsoluteUri);
            }
            StartCoroutine(OutputRoutine(list.ToArray()));
        }
    }

    private IEnumerator OutputRoutine(string[] urlArr)
    {
        var outputText = "";

        // Each load waits for the one before it. The texts are joined in the order they were
        // picked, with no separator, and the Text is set only once, after the last file.
        for(int i = 0; i < urlArr.Length; ++i)
        {
            var loader = new WWW(urlArr[i]);
            yield return loader;
            outputText += loader.text;
        }

        output.text = outputText;
    }
}
