var editor = "my-editor";
