using Pos.Shared;

namespace WebSite.Models
{
    /// <summary>
    /// Home page layout: ordered modules and page title and description.
    /// </summary>
    public class HomePageSetting
    {
        /// <summary>
        /// These enum names are the module names stored in HomePagePageModule.Name.
        /// </summary>
        public enum ModuleName { h1, brands, newproducts, starproducts, freetext, freetext2, freetext3, banners, boxes, boxes2, promotions, liquidations, links, instagram, html1, html2, html3 };

        /// <summary>
        /// Client-side template markup; productsNew and formatPrice must exist in the page script
        /// that renders it.
        /// </summary>
        public const string DefaultTemplateProductsNew =
  @"<div class=""row large-gutter"">
	<div v-for=""p in productsNew"" class=""col-6 col-sm-4 col-md-3 col-lg-2 text-center"">
	<div class=""produit-image""><a :href=""p.Url""><img :src=""p.UrlImage"" :alt=""p.Title"" class=""product-image-primary""></a></div>
		<div class=""titre"">{{p.Title}}</div>
		<div class=""prix"">
			<span v-if=""p.PriceDiscount"">
				<del class=""price-original"">{{formatPrice(p.Price)}}</del> 
				<span class=""price-discount"">{{formatPrice(p.PriceDiscount)}}</span>
			</span>
			<span v-else>{{formatPrice(p.Price)}}<span v-if=p.PriceMax> - {{formatPrice(p.PriceMax)}}</span> </span>
		</div>
	</div>
</div>";

        public const string DefaultTemplateProductsStar =
        @"<div class=""row large-gutter"">
	<div v-for=""p in productsStar"" class=""col-6 col-sm-4 col-md-3 text-center"">
		<div class=""produit-image"">
			<a :href=""p.Url""><img :src=""p.UrlImage"" :alt=""p.Title"" class=""product-image-primary""></a>
		</div>
		<div class=""titre"">{{p.Title}}</div>
		<div class=""prix"">
			<span v-if=""p.PriceDiscount""><del class=""price-original"">{{formatPrice(p.Price)}}</del> 
				<span class=""price-discount"">{{formatPrice(p.PriceDiscount)}}</span>
			</span>
			<span v-else>{{formatPrice(p.Price)}}<span v-if=p.PriceMax> - {{formatPrice(p.PriceMax)}}</span> </span>
		</div>
	</div>
</div>";
        public class HomePagePageModule
        {
            private string _name;
            public string Name
            {
                get
                { return _name; }
                set
                {
                    // Compatibilité
                    if (value == "3boxes")
                        value = "boxes";
                    else if (value == "3boxes2")
                        value = "boxes2";
                    _name = value;
                }
            }
            public bool Enable { get; set; }
            public Bilingual Title { get; set; }
            public string Data { get; set; }

            public string TitleHtml
            {
                get
                {
                    // Gives null when the title is blank, so no empty heading is output; Title
                    // must not be null.
                    var text = Title.ToString();
                    return string.IsNullOrWhiteSpace(text) ? null : $"<h2><span>{text}</span></h2>";
                }
            }
        }

        public HomePagePageModule[] Modules;

        public Bilingual title { get; set; }

        public Bilingual description { get; set; }
    }
}
