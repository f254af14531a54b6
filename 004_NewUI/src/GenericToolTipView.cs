/*
 * Routes tooltip calls to NewUI.BdTip, anchored at its most recent click. Also defines
 * FAQQuestion, which fills its id, title and answer from server data through SetData.
 */
using TMPro;
using UnityEngine;

	public class GenericToolTipView
	{
		public static GenericToolTipView Instance = new GenericToolTipView();
		public static GenericToolTipView HorizontalInstance { get { return Instance; } }

		public void Show(string title, string content)
		{
			NewUI.BdTip.Show(NewUI.BdTip.RecentClick, title, content);
		}

		public void ShowFAQ(int faqID)
		{
			// A loading tip shows at once; the callbacks later replace its text with the question
			// or the error message.
			NewUI.BdTip.Show(NewUI.BdTip.RecentClick, T._ ("Loading..."), "");
			SupportHandler.LoadQuestion(faqID, (question) =>
			{
				NewUI.BdTip.Update(question.Title, SupportHandler.AnswerToRichText(question.Answer));
			}, (error) =>
			{
				NewUI.BdTip.Update(T._ ("Error"), error);
			});
		}

		public void Hide()
		{
			NewUI.BdTip.Hide();
		}
	}

	public class FAQQuestion : ServerObject
	{
		int id;
		public int ID { get { return id; } }

		string title;
		public string Title { get { return title; } }

		string answer;
		public string Answer { get { return answer; } }

		public FAQQuestion(Data data)
		{
			SetData(data);
		}
	}
