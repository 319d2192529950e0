INSERT INTO text_asset VALUES ('tag_lines', 'Fast lab results'), ('ad_lines', 'Ask about our panels');
