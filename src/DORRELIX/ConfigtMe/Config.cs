/*
 * Holds the program's settings as one static in-memory list of entries, each keyed by a group and
 * a name, and looks values up by that pair. LoadParams replaces the whole list with a fixed set
 * built in code: URL templates with numbered placeholders, CSS selectors for page elements, one
 * attribute name, one URL substring, and one comma-separated list of text fragments. GetParam
 * scans the list under a static Mutex and returns the first matching value, or an empty string
 * when nothing matches. Until LoadParams has run, the list is empty, so every lookup returns an
 * empty string.
 */
using System.Collections.Generic;
using System.Threading;

namespace DORRELIX.ConfigtMe
{
    /// <summary>
    /// Has only static members, so every caller in the process shares the same list and the same
    /// lock.
    /// </summary>
    public class ConfigtMe
    {
        /// <summary>
        /// Serializes GetParam scans across threads. A Mutex is owned by the thread that acquired
        /// it and must be released by that same thread. That holds here because GetParam waits and
        /// releases within a single call.
        /// </summary>
        private static Mutex ParamsAccessMutex = new Mutex();
        /// <summary>
        /// Public and reassignable. LoadParams swaps in a new list instead of clearing this one, so
        /// code still holding the earlier list reference keeps seeing the old entries. Nothing here
        /// forces unique Group/Name pairs.
        /// </summary>
        public static List<ConfigElement> ProjectParams = new List<ConfigElement>();
        /// <summary>
        /// Returns the Value of the first entry whose Group and Name both equal the arguments. The
        /// string == comparison is ordinal and case-sensitive. An absent pair gives an empty
        /// string, so callers cannot tell a missing key from an entry whose Value is empty. For
        /// example, group CSS_SELECTORS with name any_a_href_element yields a[href], while the same
        /// name under group URL_CONFIG yields an empty string.
        /// </summary>
        public static string GetParam(string Group, string Name)
        {
            // Blocks until no other thread is inside a scan.
            ParamsAccessMutex.WaitOne();
            // Stays empty unless a matching entry is found below.
            string result = "";
            // The scan is linear and in list order, and the break stops it at the first hit. So
            // when a Group/Name pair appears twice, the earlier entry wins and the later one is
            // never returned.
            for (int i = 0; i < ProjectParams.Count; i++)
            {
                if (ProjectParams[i].Group == Group && ProjectParams[i].Name == Name)
                {
                    // An entry whose Value is null makes the method return null rather than the
                    // empty-string default.
                    result = ProjectParams[i].Value;
                    break;
                }
            }
            // Released after the scan so the next waiting thread can proceed.
            ParamsAccessMutex.ReleaseMutex();
            return result;
        }
        /// <summary>
        /// Builds the fixed entry set and installs it with a single assignment to ProjectParams.
        /// Calling it again discards any entries added to the list since the last load and restores
        /// exactly this set.
        /// </summary>
        public static void LoadParams()
        {
            // Entries use four groups. URL_CONFIG holds the lookup URL templates. CSS_SELECTORS
            // holds element selectors, plus the temporarily-closed entry, whose value is plain
            // comma-separated text. ATTR_CONFIG holds the review ID attribute name. SUBSTRINGS
            // holds the consent-page URL fragment. The last entry follows the SUBSTRINGS marker
            // but belongs to group CSS_SELECTORS, so it must be looked up under that group. Each
            // Comment string is carried along but never read by GetParam.
            ProjectParams = 
            new List<ConfigElement>() 
            {
                new ConfigElement()
                {
                    // The two lookup URL templates are composite-format strings that GetParam
                    // returns unfilled. The first has placeholders {0} and {1}, the second {0},
                    // {1} and {2}, and in both the last placeholder fills the hl query value. The
                    // contacts-page selector a[href*='{0}'] further down is also a template, while
                    // its sibling a[href*='contact'] is complete. Comma-joined selectors, such as
                    // the price and share entries, match an element that fits any one part. With
                    // [aria-label*=...], that means a label containing any one of the listed
                    // words.
                    Name = "organizations_page_lookup_url_no_initial_coordinates",
                    Group = "URL_CONFIG",
                    Value = "https://www.google.com/maps/search/{0}?hl={1}",
                    Comment = "Organizations lookup URL without initial coordinates"
                },
            
                new ConfigElement()
                {
                    Name = "organizations_page_lookup_url_with_initial_coordinates",
                    Group = "URL_CONFIG",
                    Value = "https://www.google.com/maps/search/{0}/{1}?hl={2}",
                    Comment = "Organizations lookup URL with initial coordinates"
                },
                
                //CSS SELECTORS
                new ConfigElement()
                {
                    Name = "organizations_page_lookup_paginate_next_page_button",
                    Group = "CSS_SELECTORS",
                    Value = "button[jsaction*='nextPage']",
                    Comment = "Organizations lookup - button for pagination from current page to another page",
                },
    
                new ConfigElement()
                {
                    Name = "organizations_page_lookup_organization_row_selector",
                    Group = "CSS_SELECTORS",
                    Value = "a[href*='place']",
                    Comment = "Organization row selector",
                },

                new ConfigElement()
                {
                    Name = "organizations_page_lookup_organization_row_organizationname",
                    Group = "CSS_SELECTORS",
                    Value = "div[class*='fontHeadlineSmall'] span",
                    Comment = "Organization name into row block",
                },

                new ConfigElement()
                {
                    Name = "any_a_href_element",
                    Group = "CSS_SELECTORS",
                    Value = "a[href]",
                    Comment = "Any hyperlink CSS selector",
                },
                  
                new ConfigElement()
                {
                    Name = "organization_card_page_main_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main']",
                    Comment = "Organization main block, 'pane' element",
                },  
                    
                new ConfigElement()
                {
                    Name = "organization_card_page_rate_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] .ceNzKf",
                    Comment = "Organization rate block, reviews total count",
                },
                      
                new ConfigElement()
                {
                    Name = "organization_card_page_name_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] h1.fontHeadlineLarge",
                    Comment = "Organization name block",
                },
                    
                new ConfigElement()
                {
                    Name = "organization_card_page_show_all_reviews_button",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] .Hk4XGb button.M77dve",
                    Comment = "Organization rate block, 'show all reviews' button",
                }, 
                        
                new ConfigElement()
                {
                    Name = "organization_card_page_show_all_reviews_total_count_nodes",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] .Hk4XGb button.M77dve .fontTitleSmall",
                    Comment = "Organization rate block, child nodes for detecting reviews total count",
                },
                
                new ConfigElement()
                {
                    Name = "organization_card_page_price_element_direct_reserve_selector_1",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] .mgr77e",
                    Comment = "Organization price policy block - reserve version #1",
                },
                       
                new ConfigElement()
                {
                    Name = "organization_card_page_price_element_direct_reserve_selector_2",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] .mgr77e .h0ySl-wcwwM-E70qVe",
                    Comment = "Organization price policy block - reserve version #2",
                },
                 
                new ConfigElement()
                {
                    Name = "organization_card_page_category_row_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] button[jsaction*='category']",
                    Comment = "Organization category element",
                },
   
                new ConfigElement()
                {
                    Name = "organization_card_page_address_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] button[data-item-id='address']",
                    Comment = "Organization address element",
                },
              
                new ConfigElement()
                {
                    Name = "organization_card_page_locatedin_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] button[data-item-id='locatedin']",
                    Comment = "Organization located-in element",
                },
                 
                new ConfigElement()
                {
                    Name = "organization_card_page_website_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] [data-item-id='authority']",
                    Comment = "Organization website element",
                },
              
                new ConfigElement()
                {
                    Name = "organization_card_page_phone_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] button[data-item-id*='phone']",
                    Comment = "Organization phone element",
                },
           
                new ConfigElement()
                {
                    Name = "organization_card_page_pluscode_element",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] button[data-item-id*='oloc']",
                    Comment = "Organization plus-code element",
                },
   
                new ConfigElement()
                {
                    Name = "organization_card_page_workinghours_element_version_1",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] .t39EBf.GUrTXd",
                    Comment = "Organization working hours element - version #1",
                },
  
                new ConfigElement()
                {
                    Name = "organization_card_page_workinghours_element_version_2",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] button[data-item-id='oh']",
                    Comment = "Organization working hours element - version #2",
                },
 
                new ConfigElement()
                {
                    Name = "organization_card_page_short_description",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] .PYvSYb",
                    Comment = "Organization short description element",
                },
         
                new ConfigElement()
                {
                    Name = "organization_card_page_heading_image",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] [jsaction*='heroHeaderImage'] img",
                    Comment = "Organization heading image element",
                },
   
                new ConfigElement()
                {
                    Name = "organization_card_page_price_element_selectors",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] [aria-label*=Prys],[role='main'] [aria-label*=Qiymət],[role='main'] [aria-label*=Harga],[role='main'] [aria-label*=Cijena],[role='main'] [aria-label*=Preu],[role='main'] [aria-label*=Cena],[role='main'] [aria-label*=Hind],[role='main'] [aria-label*=Price],[role='main'] [aria-label*=Цена],[role='main'] [aria-label*=Preis],[role='main'] [aria-label*=Pris],[role='main'] [aria-label*=Prix],[role='main'] [aria-label*=Precio],[role='main'] [aria-label*=Prezzo],[role='main'] [aria-label*=Fiyat],[role='main'] [aria-label*=Preço],[role='main'] [aria-label*=Prezioa],[role='main'] [aria-label*=Presyo]",
                    Comment = "Organization price policy block",
                },
  
                new ConfigElement()
                {
                    Name = "organization_card_page_workinghours_temporarily_closed_strings",
                    Group = "CSS_SELECTORS",
                    Value = "Temporarily closed,Временно закрыто,Vorübergehend geschlossen,Fermé temporairement,Chiuso temporaneamente",
                    Comment = "Organization working hours element - temporarily closed substrings",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_share_button",
                    Group = "CSS_SELECTORS",
                    Value = "[aria-label*='Share'],[aria-label*='Поделиться'],[aria-label*='Deel'],[aria-label*='paylaşın'],[aria-label*='Bagikan'],[aria-label*='Kongsi'],[aria-label*='Dijelite'],[aria-label*='Comparteix'],[aria-label*='Sdílet'],[aria-label*='Del'],[aria-label*='Ort'],[aria-label*='jagamine'],[aria-label*='Compartir'],[aria-label*='Partekatu'],[aria-label*='Ibahagi'],[aria-label*='Partager'],[aria-label*='Podijelite'],[aria-label*='Yabelana'],[aria-label*='Deila'],[aria-label*='Condividi'],[aria-label*='Shiriki'],[aria-label*='Kopīgot'],[aria-label*='Bendrinti'],[aria-label*='megosztása'],[aria-label*='delen'],[aria-label*='Ulashish'],[aria-label*='Udostępnij'],[aria-label*='Compartilhar'],[aria-label*='Partilhar'],[aria-label*='Trimite'],[aria-label*='Ndaj'],[aria-label*='Zdieľať'],[aria-label*='Deljenje'],[aria-label*='Jaa'],[aria-label*='Dela'],[aria-label*='Chia sẻ'],[aria-label*='paylaşın'],[aria-label*='Κοινοποίηση'],[aria-label*='Споделяне'],[aria-label*='бөлүшүү'],[aria-label*='бөлісу'],[aria-label*='Споделете'],[aria-label*='хуваалцах'],[aria-label*='Делите'],[aria-label*='Поділитись'],[aria-label*='გაზიარება'],[aria-label*='Կիսվել'],[aria-label*='שיתוף'],[aria-label='اشتراک کریں'],[aria-label*='مشاركة'],[aria-label*='رسانی'],[aria-label*='ያጋሩ'],[aria-label*='जानकारी'],[aria-label*='शेयर करें'],[aria-label*='शेअर करा'],[aria-label*='শেয়ার করুন'],[aria-label*='ਸਾਂਝਾ ਕਰੋ'],[aria-label*='શેર કરો'],[aria-label*='பகிரும்'],[aria-label*='చేయండి'],[aria-label*='ಹಂಚಿಕೊಳ್ಳಿ'],[aria-label*='പങ്കിടുക'],[aria-label*='බෙදාගන්න'],[aria-label*='แชร์'],[aria-label*='ແບ່ງປັນ'],[aria-label*='မျှဝေပါ'],[aria-label*='ចែករំលែក'],[aria-label*='공유'],[aria-label*='を共有'],[aria-label*='分享'],[aria-label*='分享']",
                    Comment = "Organization page: share button",
                },
  
                new ConfigElement()
                {
                    Name = "organization_card_page_share_organization_url_input",
                    Group = "CSS_SELECTORS",
                    Value = ".yFnP6d [jsaction*='.clickInput']",
                    Comment = "Organization share URL",
                },
    
                new ConfigElement()
                {
                    Name = "organization_card_page_embed_map_tabitem_headers",
                    Group = "CSS_SELECTORS",
                    Value = ".yFnP6d [role='tablist'] button",
                    Comment = "Organization embed map modal - heading buttons",
                },
 
                new ConfigElement()
                {
                    Name = "organization_card_page_embed_map_url_input",
                    Group = "CSS_SELECTORS",
                    Value = ".yFnP6d [jsaction*='pane.embedMap.clickInput']",
                    Comment = "Organization embed map modal - irame element",
                },
              
                new ConfigElement()
                {
                    Name = "organization_card_page_back_from_embedding_modal",
                    Group = "CSS_SELECTORS",
                    Value = "[jsaction*='modal.backgroundClick']",
                    Comment = "Organization embed map modal - close modal button",
                },
                   
                new ConfigElement()
                {
                    Name = "organization_card_page_popular_load_times_byday",
                    Group = "CSS_SELECTORS",
                    Value = ".C7xf8b > div",
                    Comment = "Organization load times - daily block",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_popular_load_times_hourblock",
                    Group = "CSS_SELECTORS",
                    Value = ".dpoVLd",
                    Comment = "Organization load times - hour block",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_menu_url_restaurants",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] [data-item-id='menu']",
                    Comment = "Link to the menu page for restaurants",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_show_all_images_button",
                    Group = "CSS_SELECTORS",
                    Value = "[jsaction*='.heroHeaderImage']",
                    Comment = "Organization show all images button",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_scroll_images_down_image_element",
                    Group = "CSS_SELECTORS",
                    Value = ".m6QErb.DxyBCb",
                    Comment = "Organization photos: scroll list down - image element",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_image_block_with_background_data",
                    Group = "CSS_SELECTORS",
                    Value = "a[data-photo-index] .loaded[style*='background-image']",
                    Comment = "Organization photos: image element with background data",
                },
                
                new ConfigElement()
                {
                    Name = "organization_card_page_scroll_reviews_down_review_element",
                    Group = "CSS_SELECTORS",
                    Value = "[data-review-id]",
                    Comment = "Organization reviews: scroll reviews down - review element",
                },
   
                new ConfigElement()
                {
                    Name = "organization_card_page_review_expand_reviews_button",
                    Group = "CSS_SELECTORS",
                    Value = "[jsaction*='.review.expandReview']",
                    Comment = "Organization reviews: expand review button",
                },
    
                new ConfigElement()
                {
                    Name = "organization_card_page_review_nodes_all",
                    Group = "CSS_SELECTORS",
                    Value = "[role='main'] [data-review-id][jsaction*='review.in']",
                    Comment = "Organization reviews: all reviews list",
                },
   
                new ConfigElement()
                {
                    Name = "organization_card_page_review_id_attribute",
                    Group = "ATTR_CONFIG",
                    Value = "data-review-id",
                    Comment = "Organization review: review ID",
                },
    
                new ConfigElement()
                {
                    Name = "organization_card_page_review_reviewer_name",
                    Group = "CSS_SELECTORS",
                    Value = ".GHT2ce.NsCY4 .d4r55",
                    Comment = "Organization review: reviewer name",
                },
               
                new ConfigElement()
                {
                    Name = "organization_card_page_review_reviewer_profile_link",
                    Group = "CSS_SELECTORS",
                    Value = "a[href*='contrib']",
                    Comment = "Organization review: reviewer profile link",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_reviews_review_date",
                    Group = "CSS_SELECTORS",
                    Value = ".rsqaWe",
                    Comment = "Organization review: review date",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_reviews_reviewer_photo",
                    Group = "CSS_SELECTORS",
                    Value = ".WEBjve img",
                    Comment = "Organization review: reviewer avatar",
                },
    
                new ConfigElement()
                {
                    Name = "organization_card_page_reviews_reviewer_total_reviews_count",
                    Group = "CSS_SELECTORS",
                    Value = ".RfnDt",
                    Comment = "Organization review: total reviews count",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_reviews_review_stars",
                    Group = "CSS_SELECTORS",
                    Value = ".kvMYJc",
                    Comment = "Organization review: rate stars",
                },
 
                new ConfigElement()
                {
                    Name = "organization_card_page_reviews_review_text",
                    Group = "CSS_SELECTORS",
                    Value = ".wiI7pd",
                    Comment = "Organization review: review text",
                },

                new ConfigElement()
                {
                    Name = "organization_card_page_reviews_review_photos",
                    Group = "CSS_SELECTORS",
                    Value = "button[data-photo-index]",
                    Comment = "Organization review: review photos",
                },
            
                new ConfigElement()
                {
                    Name = "organization_card_page_reviews_thumbsup_cell",
                    Group = "CSS_SELECTORS",
                    Value = "[jsaction*='toggleThumbsUp'] span.pkWtMe",
                    Comment = "Organization review: thumbsup value",
                },
               
                new ConfigElement()
                {
                    Name = "organization_card_page_navigation_back_to_page_version_1",
                    Group = "CSS_SELECTORS",
                    Value = ".VfPpkd-icon-LgbsSe,[jsaction*='omnibox.back']",
                    Comment = "Back to organization page from working hours",
                },
               
                new ConfigElement()
                {
                    Name = "organization_card_page_back_from_photos_to_card_button",
                    Group = "CSS_SELECTORS",
                    Value = "[jsaction*='pane.topappbar.back'],[jsaction*='omnibox.back']",
                    Comment = "Organization photos: back to organization main page button",
                },
          
            
                new ConfigElement()
                {
                    Name = "google_maps_canvas_zoom_in_button",
                    Group = "CSS_SELECTORS",
                    Value = "#widget-zoom-in",
                    Comment = "Maps page: zoom-in button",
                },
                        
            
                new ConfigElement()
                {
                    Name = "google_maps_canvas_zoom_out_button",
                    Group = "CSS_SELECTORS",
                    Value = "#widget-zoom-out",
                    Comment = "Maps page: zoom-out button",
                },
                         
                new ConfigElement()
                {
                    Name = "google_maps_canvas_search_this_area_button",
                    Group = "CSS_SELECTORS",
                    Value = "#search-this-area button",
                    Comment = "Maps page: search this area button ",
                },
            
                new ConfigElement()
                {
                    Name = "organization_website_contacts_page_link_anyword",
                    Group = "CSS_SELECTORS",
                    Value = "a[href*='{0}']",
                    Comment = "Organization website: contacts page",
                },

                new ConfigElement()
                {
                    Name = "organization_website_contacts_page_link",
                    Group = "CSS_SELECTORS",
                    Value = "a[href*='contact']",
                    Comment = "Organization website: contacts page",
                },
                    
                //SUBSTRINGS
                new ConfigElement()
                {
                    Name = "google_maps_accept_cookies_page_detection_substring",
                    Group = "SUBSTRINGS",
                    Value = "https://consent.google.com/s",
                    Comment = "Substring to detect 'Confirm cookies' page",
                },
                
                new ConfigElement()
                {
                    Name = "google_maps_accept_cookies_confirm_button",
                    Group = "CSS_SELECTORS",
                    Value = "form[action='https://consent.google.com/save'] button",
                    Comment = "Confirm cookies page: accept button",
                }

            };
        }
    }

    /// <summary>
    /// One setting. Group and Name together form the lookup key for GetParam, Value is what it
    /// returns, and Comment is descriptive text only.
    /// </summary>
    public class ConfigElement
    {
        /// <summary>
        /// Matched case-sensitively, together with Group.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The same Name may appear under different groups; only the pair is looked up.
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// Returned exactly as stored. Depending on the entry, it is a CSS selector, a format
        /// template, an attribute name, a URL fragment or comma-separated text.
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Nothing in ConfigtMe reads this property.
        /// </summary>
        public string Comment { get; set; }
    }
}
