/*
 * Picks the list row template by item type. For dbKontrolaPol it picks a summary template when the
 * container's AutomationId parses as 3 and an entered template otherwise, each with a variant for
 * items where JeVyrazena is true. dbZvire gets NedojeneTemplate, dbPrepisy gets PrepisyTemplate,
 * and anything else gets null.
 */
using TorteFen;
using Microsoft.Maui.Controls;
using QuadeTec.Model;

namespace QuadeTec.Templates
{
	public class cKontrolyTemplateSelector : DataTemplateSelector
	{
		public DataTemplate ZadaneTemplate { get; set; }
		public DataTemplate ZadaneVyrazeneTemplate { get; set; }
		public DataTemplate NedojeneTemplate { get; set; }
		public DataTemplate PrepisyTemplate { get; set; }
		public DataTemplate SouhrnTemplate { get; set; }
		public DataTemplate SouhrnVyrazeneTemplate { get; set; }
		protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
		{
			if (item == null)
				return null;

			if (item is dbKontrolaPol)
			{
				int iZalozka = 0;
				View oView = container as View;
				if (oView != null)
					iZalozka = oView.AutomationId.ParseAsInt(-1);
				if (iZalozka == 3)
				{
					if ((item as dbKontrolaPol).JeVyrazena())
					{
						return this.SouhrnVyrazeneTemplate;
					}
					else
					{
						return this.SouhrnTemplate;
					}
				}
				else
				{
					if ((item as dbKontrolaPol).JeVyrazena())
					{
						return this.ZadaneVyrazeneTemplate;
					}
					else
					{
						return this.ZadaneTemplate;
					}

				}

			}
			else if (item is dbZvire)
			{
				return this.NedojeneTemplate;
			}
			else if (item is dbPrepisy)
			{
				return this.PrepisyTemplate;
			}
			return null;
		}

	}
}
